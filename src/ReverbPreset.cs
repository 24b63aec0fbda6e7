/*
 * Holds reverb settings and copies them onto a new AudioReverbFilter that is added to the given
 * object and returned.
 */
using System;
using UnityEngine;

[Serializable]
public class ReverbPreset {
	public string Name;
	public float DryLevel = 0;
	public float Room = -1000;
	public float RoomHf = -1000;
	public float RoomLf = 0;
	public float HfReference = 5000;
	public float DecayTime = 5;
	public float DecayHfRatio = 0.83f;
	public float ReflectionsLevel = -10000;
	public float ReflectionsDelay = 0;
	public float ReverbDelay = 0.025f;
	public float Diffusion = 100;
	public float Density = 100;
	public float NearReverbLevel = -500;
	public float FarReverbLevel = 2000;
	public float NearReverbDistance = 1;
	public float FarReverbDistance = 10;

	public virtual AudioReverbFilter addReverb(GameObject gameObject) {

		AudioReverbFilter reverb = gameObject.AddComponent<AudioReverbFilter>();
		reverb.dryLevel = DryLevel;
		reverb.room = Room;
		reverb.roomHF = RoomHf;
		reverb.roomLF = RoomLf;
		reverb.hfReference = HfReference;
		reverb.decayTime = DecayTime;
		reverb.decayHFRatio = DecayHfRatio;
		reverb.reflectionsLevel = ReflectionsLevel;
		reverb.reflectionsDelay = ReflectionsDelay; 
		reverb.reverbDelay = ReverbDelay;
		reverb.diffusion = Diffusion;
		reverb.density = Density;

		// Reverb level is interpolated linearly from the object's distance to the world origin,
		// clamped between the near and far distances. Example with the defaults: at 5.5 units,
		// (5.5-1)/(10-1)=0.5, so the level is -500+0.5*2500=750. Closer than 1 gives -500, and
		// beyond 10 gives 2000.
		var distanceFromListener = (Mathf.Min(Mathf.Max(gameObject.transform.position.magnitude, this.NearReverbDistance), this.FarReverbDistance) - this.NearReverbDistance) / (this.FarReverbDistance - this.NearReverbDistance);

		reverb.reverbLevel = this.NearReverbLevel + (distanceFromListener * (this.FarReverbLevel - this.NearReverbLevel));

		return reverb;

	}
}
