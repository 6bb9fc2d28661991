using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // Gives a clip loaded from a file a name of its own, built from its folder and file name,
    // when the clip comes without one.
    internal static class HnrClip
    {
        internal static AudioClip Named(UnityWebRequest r)
        {
            var clip = DownloadHandlerAudioClip.GetContent(r);
            // Only a clip with an empty name is renamed.
            if (clip != null && string.IsNullOrEmpty(clip.name)) clip.name = NameOf(r?.url);
            return clip;
        }

        static string NameOf(string url)
        {
            try
            {
                // Escapes such as %20 are undone and backslashes become slashes, so Path splits on
                // either separator.
                string path = System.Uri.UnescapeDataString(url ?? "").Replace('\\', '/');
                // For example, ".../sounds/hit.ogg" is named "hnr_sounds_hit", and a file with no
                // folder is named "hnr_hit".
                string file = Path.GetFileNameWithoutExtension(path);
                string dir = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
                // folder_file
                return "hnr_" + (string.IsNullOrEmpty(dir) ? "" : dir + "_") + file;
            }
            catch { return "hnr_sound"; }
        }
    }
}
