// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): not the real
// package. The catalogue holds the assets the game stand-in lists under their keys: a load finishes at once, with the
// asset, or with the Failed status and no result when the key is not listed, which is what callers see when an asset
// cannot be found.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    // The state of one load, shared by the handles that point at it.
    internal sealed class LoadOperation
    {
        internal AsyncOperationStatus status;

        internal int references = 1;

        internal object result;
    }

    public struct AsyncOperationHandle
    {
        internal readonly LoadOperation operation;

        internal AsyncOperationHandle(LoadOperation operation)
        {
            this.operation = operation;
        }

        public bool IsValid() => operation != null && operation.references > 0;

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(operation);
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly LoadOperation operation;

        internal AsyncOperationHandle(LoadOperation operation)
        {
            this.operation = operation;
        }

        public bool IsValid() => operation != null && operation.references > 0;

        public bool IsDone => IsValid() && operation.status != AsyncOperationStatus.None;

        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;

        public TObject Result => operation?.result is TObject result ? result : default;

        public TObject WaitForCompletion() => Result;

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.operation);
    }
}

namespace UnityEngine.ResourceManagement
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public class ResourceManager
    {
        // One more holder of the load; each holder releases it once.
        public void Acquire(AsyncOperationHandle handle)
        {
            if (handle.IsValid())
            {
                handle.operation.references++;
            }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement;
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager();

        // The assets by key, as the game's catalogue lists them.
        public static readonly Dictionary<object, Object> Catalogue = new Dictionary<object, Object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var found = key != null && Catalogue.TryGetValue(key, out var asset) && asset is TObject ? asset : null;
            return new AsyncOperationHandle<TObject>(new LoadOperation { status = found != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed, result = found });
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.IsValid())
            {
                handle.operation.references--;
            }
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField]
        private string m_AssetGUID = string.Empty;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? string.Empty;
        }

        public virtual string AssetGUID => m_AssetGUID;

        public virtual object RuntimeKey => m_AssetGUID;

        // The handle of this reference's own load, once LoadAssetAsync has been called on it.
        public AsyncOperationHandle OperationHandle { get; private set; }

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            OperationHandle = handle;
            return handle;
        }

        public virtual void ReleaseAsset()
        {
            if (OperationHandle.IsValid())
            {
                OperationHandle.operation.references--;
            }
            OperationHandle = default;
        }

        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);

        public bool IsValid() => OperationHandle.IsValid();
    }
}
