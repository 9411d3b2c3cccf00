// A small working replacement for the config sync library that Compass uses, which no registry serves here,
// written from Compass's calls. Its transport runs over the game's network, which is a stand-in here, so the
// host makes the network's calls itself: Find, ReceiveServerValues and EndServerConnection.
using System;
using System.Collections.Generic;

namespace ConditionalConfigSync
{
    public class ConfigSync
    {
        internal readonly List<SyncedValueBase> syncedValues = new List<SyncedValueBase>();

        // The name tells the mods apart on the network, which this replacement leaves to the host.
        public ConfigSync(string name) { }

        // True until this peer joins a server as a client.
        public bool IsSourceOfTruth { get; private set; } = true;
        public event Action<bool> SourceOfTruthChanged;
        public event Action ServerConnectionReset;

        // The synced value under this identifier, as the transport finds it to send it to the clients.
        public CustomSyncedValue<T> Find<T>(string identifier) => (CustomSyncedValue<T>)syncedValues.Find(value => value.Identifier == identifier);

        // A server's values arrive, by identifier: this peer is a client from now on and uses them.
        public void ReceiveServerValues(IReadOnlyDictionary<string, object> values)
        {
            if (IsSourceOfTruth)
            {
                IsSourceOfTruth = false;
                SourceOfTruthChanged?.Invoke(false);
            }
            foreach (SyncedValueBase syncedValue in syncedValues)
                if (values.TryGetValue(syncedValue.Identifier, out object value)) syncedValue.SetActive(value);
        }

        // The server connection ends: the local values come back and this peer is the source of truth again.
        public void EndServerConnection()
        {
            foreach (SyncedValueBase syncedValue in syncedValues) syncedValue.RestoreLocal();
            IsSourceOfTruth = true;
            SourceOfTruthChanged?.Invoke(true);
            ServerConnectionReset?.Invoke();
        }
    }

    public abstract class SyncedValueBase
    {
        private protected SyncedValueBase(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        internal abstract void SetActive(object value);
        internal abstract void RestoreLocal();
    }

    public sealed class CustomSyncedValue<T> : SyncedValueBase
    {
        private readonly ConfigSync configSync;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value) : base(identifier)
        {
            this.configSync = configSync;
            Value = LocalValue = value;
            configSync.syncedValues.Add(this);
        }

        // The value in use: this peer's own on the source of truth, else the server's.
        public T Value { get; private set; }
        // This peer's own value, in use again when a server connection ends.
        public T LocalValue { get; private set; }
        public event Action ValueChanged;

        public void AssignLocalValueIfChanged(T value)
        {
            if (!configSync.IsSourceOfTruth) LocalValue = value;
            else SetActive(LocalValue = value);
        }

        internal override void SetActive(object value)
        {
            if (EqualityComparer<T>.Default.Equals(Value, (T)value)) return;
            Value = (T)value;
            ValueChanged?.Invoke();
        }

        internal override void RestoreLocal() => SetActive(LocalValue);
    }
}
