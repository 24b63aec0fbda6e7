using UnityEngine;

/// <summary>
/// The device's identity as Auth uses it: GetDeviceId is stable for this device, and the soundset
/// creator hashes it together with GetSalt.
/// </summary>
public static class DeviceManager {
	private const string SALT = "online-player-device-id:";

	public static string GetDeviceId() {
		return SystemInfo.deviceUniqueIdentifier;
	}

	public static string GetSalt() {
		return SALT;
	}
}
