// Stand-in for the game's API (not the game): attribute trees and JSON wrappers the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    /// <summary>A single value (string, number or bool).</summary>
    public class ScalarAttribute : IAttribute
    {
        public object Value;
        public ScalarAttribute(object value) { Value = value; }
        public object GetValue() => Value;
        public IAttribute Clone() => new ScalarAttribute(Value);
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        IAttribute GetAttribute(string key);
        void SetAttribute(string key, IAttribute value);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        long GetLong(string key, long defaultValue = 0);
        void SetLong(string key, long value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        double GetDouble(string key, double defaultValue = 0);
        void SetDouble(string key, double value);
        ITreeAttribute GetTreeAttribute(string key);
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected Dictionary<string, IAttribute> attributes = new();

        public virtual IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var v) ? v : null;
            set => SetAttribute(key, value);
        }
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public virtual void RemoveAttribute(string key) => attributes.Remove(key);
        public IAttribute GetAttribute(string key) => this[key];
        public virtual void SetAttribute(string key, IAttribute value) { if (value == null) attributes.Remove(key); else attributes[key] = value; }
        object Get(string key) => (attributes.TryGetValue(key, out var v) ? v as ScalarAttribute : null)?.Value;
        T Read<T>(string key, T def) { object v = Get(key); return v == null ? def : (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
        public string GetString(string key, string defaultValue = null) => Get(key) as string ?? defaultValue;
        public void SetString(string key, string value) => SetAttribute(key, new ScalarAttribute(value));
        public int GetInt(string key, int defaultValue = 0) => Read(key, defaultValue);
        public void SetInt(string key, int value) => SetAttribute(key, new ScalarAttribute(value));
        public long GetLong(string key, long defaultValue = 0) => Read(key, defaultValue);
        public void SetLong(string key, long value) => SetAttribute(key, new ScalarAttribute(value));
        public bool GetBool(string key, bool defaultValue = false) => Read(key, defaultValue);
        public void SetBool(string key, bool value) => SetAttribute(key, new ScalarAttribute(value));
        public float GetFloat(string key, float defaultValue = 0) => Read(key, defaultValue);
        public void SetFloat(string key, float value) => SetAttribute(key, new ScalarAttribute(value));
        public double GetDouble(string key, double defaultValue = 0) => Read(key, defaultValue);
        public void SetDouble(string key, double value) => SetAttribute(key, new ScalarAttribute(value));
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
        public object GetValue() => this;
        public virtual IAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var pair in attributes) copy.attributes[pair.Key] = pair.Value.Clone();
            return copy;
        }
        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>A stable text form, used to see which values changed.</summary>
        public override string ToString() => "{" + string.Join(",", attributes.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value)) + "}";
    }

    /// <summary>An attribute tree whose changes are watched and synced to the other side.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        readonly Dictionary<string, List<Action>> listeners = new();

        public void RegisterModifiedListener(string path, Action listener)
        {
            if (!listeners.TryGetValue(path, out var list)) listeners[path] = list = new();
            list.Add(listener);
        }

        /// <summary>
        /// The stub only calls the listeners registered under this exact path. The game's synced
        /// tree also marks the path so that its value is sent to the other side.
        /// </summary>
        public void MarkPathDirty(string path)
        {
            if (listeners.TryGetValue(path, out var list)) foreach (var l in list.ToArray()) l();
        }

        /// <summary>Copies all values from a tree of the other side, firing listeners of the keys that changed.</summary>
        public void SyncFrom(TreeAttribute source)
        {
            var changed = new List<string>();
            foreach (var pair in source)
                if (this[pair.Key]?.ToString() != pair.Value.ToString()) { changed.Add(pair.Key); attributes[pair.Key] = pair.Value.Clone(); }
            foreach (var key in attributes.Keys.Where(k => !source.HasAttribute(k)).ToList()) { attributes.Remove(key); changed.Add(key); }
            foreach (var key in changed) MarkPathDirty(key);
        }
    }

    /// <summary>Read access to a piece of JSON.</summary>
    public class JsonObject
    {
        public readonly JToken Token;
        public JsonObject(JToken token) { Token = token; }
        public JsonObject this[string key] => new JsonObject(Token is JObject o ? o[key] : null);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;
        public string AsString(string defaultValue = null) => Exists ? Token.ToObject<string>() : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists ? Token.ToObject<int>() : defaultValue;
        public float AsFloat(float defaultValue = 0) => Exists ? Token.ToObject<float>() : defaultValue;
        public double AsDouble(double defaultValue = 0) => Exists ? Token.ToObject<double>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists ? Token.ToObject<bool>() : defaultValue;
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null) => Exists ? Token.ToObject<T[]>() : defaultValue;
        public T AsObject<T>(T defaultValue = default) => Exists ? Token.ToObject<T>() : defaultValue;
        public override string ToString() => Token?.ToString();
    }
}
