using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// Shows a language key's text in the current language on the Text beside it.
public class UILanguageText : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string key) {
        GetComponent<Text>().text = GlobalLanguage.ins.GetText(key);
    }
}

public class GlobalLanguage {
    public static GlobalLanguage ins = new GlobalLanguage();
    public int languageIndex;
    public Dictionary<string, string[]> texts = new Dictionary<string, string[]>();

    // texts: the key's text in each language
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMultilanguageText(string key, string[] languageTexts) {
        texts[key] = languageTexts;
    }

    // The key itself where it has no text in the current language
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText(string key) {
        return texts.TryGetValue(key, out var languageTexts) && languageIndex < languageTexts.Length ? languageTexts[languageIndex] : key;
    }
}
