using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Coroutine = UnityEngine.Coroutine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using StringReader = System.IO.StringReader;
using StringWriter = System.IO.StringWriter;

namespace HerobrineNotRemoved
{
    // One status effect: icon, name and description text.
    internal sealed class MCEffect
    {
        /// <summary>
        /// Plain data holder; nothing in this class fills, checks or loads its fields.
        /// </summary>
        internal string id, name, iconFile;
        /// <summary>
        /// Description text, one string per entry.
        /// </summary>
        internal string[] about;
        internal bool harmful, hidden;
        /// <summary>
        /// Neither good nor bad: its lines flicker between the harmful and the helpful colour.
        /// </summary>
        internal bool chaotic;
        /// <summary>
        /// Texture for the effect; may be null until something assigns it.
        /// </summary>
        internal Texture2D icon;
    }
}
