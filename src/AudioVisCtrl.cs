/*
 * Draws the live audio spectrum as vertical bars into a 512x512 texture shown on a RawImage. Start
 * builds the texture and a blank pixel buffer, then starts a coroutine that runs once per frame:
 * it clears the texture, reads the listener's spectrum, takes the peak of each run of 128 bins and
 * draws one centered bar per band before uploading the pixels. While Fentetec.isStopped is true,
 * no spectrum is read and the texture stays blank.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class AudioVisCtrl : MonoBehaviour
{
	public RawImage rawImage;

	public Texture2D texture;

	public Color m_SpectrumColor = Color.white;

	private int spectrumLength = 8192;

	private float[] spectrum = new float[8192];

	private float[] band;

	private int numberOfLines = 64;

	private Color32[] emptyColor;

	private void Start()
	{
		texture = new Texture2D(512, 512);
		texture.filterMode = FilterMode.Trilinear;
		texture.anisoLevel = 16;
		// Default Color32 entries are all zero, so writing this array clears every pixel to
		// transparent.
		emptyColor = new Color32[512*512];
		band = new float[numberOfLines];
		for (int i = 0; i < band.Length; i++)
		{
			band[i] = 0f;
		}
		texture.SetPixels32(emptyColor);
		StartCoroutine(processSpectrum());
	}

	private IEnumerator processSpectrum()
	{
		yield return null;
		rawImage.texture = texture;
		while (true)
		{
			// Clearing every frame keeps old bars from lingering.
			texture.SetPixels32(emptyColor);
			if (!Fentetec.isStopped)
			{
				AudioListener.GetSpectrumData(spectrum, 0, FFTWindow.Rectangular);
				int bandIndex = 0;
				// Each band closes after 8192 / 64 = 128 bins, and this limit advances by 128 per
				// band.
				int bandLastBin = spectrumLength / numberOfLines;
				// 512 / 64 gives an 8-pixel slot per band, and barWidth makes each bar half that
				// width, so 4 pixels.
				int bandSlotWidth = texture.width / band.Length;
				int barWidth = System.Convert.ToInt32(bandSlotWidth * 0.5f);
				for (int i = 0; i < spectrum.Length; i++)
				{
					float binValue = spectrum[i];
					float bandPeak = band[bandIndex];
					band[bandIndex] = ((binValue > bandPeak) ? binValue : bandPeak);
					// Until i passes the limit, a bin only raises the peak, so bin 129 still
					// counts toward band 0.
					if (i <= bandLastBin)
					{
						continue;
					}
					// Log scaling: a peak of 0.01 gives log10(21) * 120 ≈ 159 pixels.
					int barHeight = System.Convert.ToInt32(Mathf.Log10(1f + band[bandIndex] * 2000f) * 120f);
					band[bandIndex] = 0f;
					for (int j = bandIndex * bandSlotWidth; j < bandIndex * bandSlotWidth + barWidth; j++)
					{
						barHeight = ((texture.height > barHeight) ? barHeight : texture.height);
						// A 159-pixel bar covers rows 256 - 79 = 177 up to 334, centered
						// vertically.
						for (int k = texture.height / 2 - barHeight / 2; k < texture.height / 2 + barHeight / 2; k++)
						{
							texture.SetPixel(j, k, Color.white);
						}
					}
					bandIndex++;
					bandLastBin += spectrumLength / numberOfLines;
				}
			}
			// Pixel edits reach the GPU only after Apply.
			texture.Apply();
			yield return null;
		}
	}
}
