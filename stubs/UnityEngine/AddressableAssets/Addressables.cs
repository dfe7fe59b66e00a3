// Stand-in for UnityEngine.AddressableAssets' Addressables and UnityEngine.ResourceManagement.AsyncOperations' handles: loads from a key registry the game stand-in fills.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, object> Assets = new Dictionary<string, object>();

        // Stand-in only: the game stand-in registers the assets it provides under their keys.
        public static void Register(string key, object asset) => Assets[key] = asset;

        // Resolves at once; an unknown key or an asset of another type gives a failed handle with a null Result.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string k = key?.ToString();
            if (k != null && Assets.TryGetValue(k, out object asset) && asset is TObject typed
                && !(asset is Object o && o == null))
                return new AsyncOperationHandle<TObject>(typed, null);
            string why = k != null && Assets.ContainsKey(k) ? $"the asset is not a {typeof(TObject).Name}" : "no location for the key";
            var error = new Exception($"InvalidKeyException: Keys={k}, Type={typeof(TObject)}: {why}");
            Debug.LogError(error.Message);
            return new AsyncOperationHandle<TObject>(default, error);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly Operation op;

        private sealed class Operation
        {
            public TObject Result;
            public Exception Error;
        }

        internal AsyncOperationHandle(TObject result, Exception error) { op = new Operation { Result = result, Error = error }; }

        public TObject Result => op != null ? op.Result : default;
        public TObject WaitForCompletion() => Result;
    }
}
