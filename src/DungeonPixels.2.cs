/*
 * Post-processing effect that pixelates the camera image by downsampling it to a low-resolution
 * point-filtered texture and stretching it back.
 */
using UnityEngine;

namespace HerobrineNotRemoved;

public class DungeonPixels : MonoBehaviour
{
	private RenderTexture low;

	private void OnRenderImage(RenderTexture src, RenderTexture dst)
	{
		// The factor is height/540 rounded, at least 2: 1080 gives 2 (1920x1080 → 960x540), and
		// 720 rounds to 1, which is raised to 2.
		int num = Mathf.Max(2, Mathf.RoundToInt(src.height / 540f));
		int num2 = Mathf.Max(1, src.width / num);
		int num3 = Mathf.Max(1, src.height / num);
		if (low == null || low.width != num2 || low.height != num3)
		{
			if (low != null)
			{
				low.Release();
				Object.Destroy(low);
			}
			RenderTexture fresh = new RenderTexture(num2, num3, 0, RenderTextureFormat.ARGB32);
			fresh.filterMode = FilterMode.Point;
			fresh.name = "hnr_dungeon_pixels";
			low = fresh;
		}
		FilterMode filterMode = src.filterMode;
		src.filterMode = FilterMode.Point;
		Graphics.Blit(src, low);
		src.filterMode = filterMode;
		Graphics.Blit(low, dst);
	}

	private void OnDestroy()
	{
		if (low != null)
		{
			low.Release();
			Object.Destroy(low);
		}
	}
}
