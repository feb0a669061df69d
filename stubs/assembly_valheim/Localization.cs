// Stand-in for the game's Localization (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    public static event Action OnLanguageChange;

    private string m_language = "English";
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    // StartupLanguageReuse: the constructor reads each translation file for English, then for the selected language.
    public Localization()
    {
        m_instance = this;
        foreach (TextAsset file in Resources.FindObjectsOfTypeAll<TextAsset>())
        {
            LoadCSV(file, "English");
            LoadCSV(file, m_language);
        }
    }

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    /// <summary>
    /// The whole string is looked up as one key with its leading '$' signs trimmed. The game
    /// instead translates each $token inside the text, so text with several tokens or with other
    /// words around a token comes back unchanged here.
    /// </summary>
    public string Localize(string text)
    {
        return text != null && m_translations.TryGetValue(text.TrimStart('$'), out string s) ? s : text;
    }

    /// <summary>
    /// The words are ignored in this stub, unlike the game, which puts them into the translated
    /// text in place of its numbered placeholders.
    /// </summary>
    public string Localize(string text, params string[] words)
    {
        return Localize(text);
    }

    // The steps StartupLanguageReuse copies: header column, DoQuoteLineSplit, StripCitations, AddWord.
    private bool LoadCSV(TextAsset file, string language)
    {
        StringReader reader = new StringReader(file.text);
        string[] header = reader.ReadLine().Split(',');
        int column = -1;
        for (int i = 0; i < header.Length; i++)
        {
            if (StripCitations(header[i]) == language)
            {
                column = i;
                break;
            }
        }
        if (column == -1)
        {
            ZLog.LogWarning("Failed to find language '" + language + "' in file '" + file.name + "'");
            return false;
        }
        foreach (List<string> line in DoQuoteLineSplit(reader))
        {
            if (line.Count == 0 || line[0].StartsWith("//") || line[0].Length == 0 || line.Count <= column) continue;
            string text = line[column].Trim();
            AddWord(line[0], string.IsNullOrEmpty(text) || text[0] == '\r' ? line[1] : text);
        }
        return true;
    }

    private List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        List<List<string>> rows = new List<List<string>>();
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            List<string> cells = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                }
                else cell.Append(c);
            }
            cells.Add(cell.ToString());
            rows.Add(cells);
        }
        return rows;
    }

    private string StripCitations(string s)
    {
        return s.Trim('"');
    }

    private void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }
}
