/*
 * Billing type whose methods do nothing and whose CanPurchase reports every SKU as not
 * purchasable.
 */
using UnityEngine;

[System.Serializable]
public class IOSBilling
{
    public bool BillingSupported;

    public virtual void QueryInventory()
    {
    }

    public virtual bool CanPurchase(string sku)
    {
        return false;
    }

    public void Purchase(string sku) { }

    public void ResetPurchase(string sku) { }
}
