using UnityEngine;

[System.Serializable]
public class AndroidBilling {
    //Info about the in-app billing supported and available for this device.
    public static bool BillingSupported;

    public virtual void QueryInventory() {
    }
    /// <summary>
    /// Always returns false here; being virtual, a derived class can supply the real check.
    /// </summary>
    public virtual bool CanPurchase(string sku) {
        return default(bool);
    }
    public virtual void Purchase(string sku) {
    }
    public virtual void ResetPurchase(string sku) {
    }
}
