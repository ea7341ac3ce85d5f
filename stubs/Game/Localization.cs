/*
 * A stand-in for the game's Localization and its main menu (FejdStartup), not the game's: the
 * selected language and the words added for it, which Localize puts in place of $key words.
 * The stand-in ships no translations of its own.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    /// <summary>
    /// Selects the language and drops the words of the one before.
    /// </summary>
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
    }

    private void AddWord(string key, string text) { m_translations[key] = text; }

    public string GetSelectedLanguage() { return m_language; }

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", word => m_translations.TryGetValue(word.Groups[1].Value, out var value) ? value : word.Value);
    }
}

public class FejdStartup : MonoBehaviour
{
    // The main menu's start; the stand-in has no menu to build.
    private void Awake() { }
}
