/*
 * Holds four front and four back text lines for a sign, with per-side cached textures, and saves
 * or loads them as JSON tagged with a cell position.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace HerobrineNotRemoved;

internal sealed class SignText
{
	[Serializable]
	private class Saved
	{
		public int x;

		public int y;

		public int z;

		public string[] front;

		public string[] back;
	}

	internal readonly string[] front = new string[4] { "", "", "", "" };

	internal readonly string[] back = new string[4] { "", "", "", "" };

	internal readonly Texture2D[] tex = new Texture2D[2];

	internal bool Empty
	{
		get
		{
			// True only when all eight lines are null or empty.
			if (Array.TrueForAll(front, (string x) => string.IsNullOrEmpty(x)))
			{
				return Array.TrueForAll(back, (string x) => string.IsNullOrEmpty(x));
			}
			return false;
		}
	}

	internal void Free()
	{
		for (int i = 0; i < tex.Length; i++)
		{
			if (tex[i] != null)
			{
				// Textures are destroyed and cleared here; they are never saved.
				UnityEngine.Object.Destroy(tex[i]);
				tex[i] = null;
			}
		}
	}

	internal string Save(Vector3Int c)
	{
		return JsonConvert.SerializeObject(new Saved
		{
			x = c.x,
			y = c.y,
			z = c.z,
			front = front,
			back = back
		});
	}

	internal static SignText Load(string line, out Vector3Int c)
	{
		// The coordinates stay zero when loading fails.
		c = default(Vector3Int);
		Saved saved;
		try
		{
			saved = JsonConvert.DeserializeObject<Saved>(line);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning((object)("[sign] unreadable: " + ex.Message));
			return null;
		}
		if (saved == null)
		{
			return null;
		}
		c = new Vector3Int(saved.x, saved.y, saved.z);
		SignText signText = new SignText();
		for (int i = 0; i < 4; i++)
		{
			// Missing, short or null line arrays become "", and lines past four are ignored.
			signText.front[i] = ((saved.front != null && i < saved.front.Length) ? (saved.front[i] ?? "") : "");
			signText.back[i] = ((saved.back != null && i < saved.back.Length) ? (saved.back[i] ?? "") : "");
		}
		return signText;
	}
}
