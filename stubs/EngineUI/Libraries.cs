// Stand-in for the small engine-side libraries whose namespaces the code imports: I2 Localization (I2.Loc),
// EZ Camera Shake (EZCameraShake), and the addressable-assets API (UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement): AssetReference keys, and LoadAssetAsync answering from the assets the game
// registers (host API: Addressables.Register), as a handle a coroutine can yield on.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace I2.Loc
{
    /// <summary>Stand-in for I2's localization manager (the game's own CL_LocalizationManager is what the code calls).</summary>
    public static class LocalizationManager
    {
    }
}

namespace EZCameraShake
{
    /// <summary>Stand-in for EZ Camera Shake's shaker component (the game's cameras carry it).</summary>
    public class CameraShaker : UnityEngine.MonoBehaviour
    {
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2,
    }

    /// <summary>A finished load: its status and result; yielding on it resumes at once.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status)
        {
            Result = result;
            Status = status;
        }

        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }

        object IEnumerator.Current { get { return null; } }
        bool IEnumerator.MoveNext() { return false; }
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        readonly string guid = "";

        /// <summary>Host API: a reference to the asset registered under this GUID (the game's level assets).</summary>
        public AssetReference(string guid) { this.guid = guid ?? ""; }

        public object RuntimeKey { get { return guid; } }

        /// <summary>A key is valid when it is a GUID (32 hex digits, with or without dashes).</summary>
        public bool RuntimeKeyIsValid()
        {
            Guid g;
            return guid.Length > 0 && Guid.TryParse(guid, out g);
        }
    }

    public static class Addressables
    {
        static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        /// <summary>Host API: makes an asset loadable under a key (the game's addressable content).</summary>
        public static void Register(object key, Object asset) { assets[key] = asset; }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            Object found;
            if (key != null && assets.TryGetValue(key, out found) && found is TObject t)
                return new AsyncOperationHandle<TObject>(t, AsyncOperationStatus.Succeeded);
            Debug.LogError("InvalidKeyException: No Location found for Key=" + key);
            return new AsyncOperationHandle<TObject>(default(TObject), AsyncOperationStatus.Failed);
        }
    }
}
