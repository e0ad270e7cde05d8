// Stand-in for the game: messages, words, preferences, helpers. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>
/// Console messages, a one-word dictionary, fixed preferences, Deflate compression and a stable
/// string hash.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
    }

    public static MessageHud instance { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    /// <summary>
    /// Prints to the console, where the game shows the text on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => Console.WriteLine("[hud] " + text);
}

// Made on first use, in the preferences' language.
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();
    private Localization() => SetupLanguage(PlatformPrefs.GetString("language", "English"));

    [MethodImpl(NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_words.Clear();
        AddWord("skill_pickaxes", language == "Russian" ? "Кирки" : "Pickaxes");
        return true;
    }

    private void AddWord(string key, string value) => m_words[key] = value;
    internal string Word(string key) => m_words.TryGetValue(key, out string w) ? w : key;
}

public static class PlatformPrefs
{
    // Nothing is saved here.
    public static string GetString(string key, string defaultValue) => defaultValue;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    public static byte[] Compress(byte[] inputArray)
    {
        var output = new MemoryStream();
        using (var z = new DeflateStream(output, CompressionLevel.Optimal, true)) z.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        var output = new MemoryStream();
        using (var z = new DeflateStream(new MemoryStream(inputArray), CompressionMode.Decompress)) z.CopyTo(output);
        return output.ToArray();
    }
}

public static class StringExtensionMethods
{
    // The same in every run and process: 32-bit FNV-1a.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This is not the game's hash function, so a name's value here differs from the
            // game's.
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
