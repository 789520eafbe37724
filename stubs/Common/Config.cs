// Stand-in for the game's API (not the game): constants, translations and wildcard matching the mod calls.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
        public const string DefaultDomain = "game";
    }

    /// <summary>Translations from each domain's lang/en.json, keyed as domain:key.</summary>
    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = new();

        static string Key(string key) => key.Contains(':') ? key : GlobalConstants.DefaultDomain + ":" + key;
        public static string Get(string key, params object[] args)
            => Entries.TryGetValue(Key(key), out var text) ? string.Format(text, args) : key;
        public static string GetMatching(string key, params object[] args)
        {
            if (Entries.ContainsKey(Key(key))) return Get(key, args);
            foreach (var pair in Entries)
                if (pair.Key.Contains('*') && Util.WildcardUtil.Match(new AssetLocation(pair.Key), new AssetLocation(Key(key)))) return string.Format(pair.Value, args);
            return key;
        }
    }
}

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>True when the code matches the pattern, where * stands for any text.</summary>
        public static bool Match(AssetLocation pattern, AssetLocation code)
            => pattern.Domain == code.Domain && Match(pattern.Path, code.Path);

        public static bool Match(string pattern, string text)
            => Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }
}
