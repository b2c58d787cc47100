using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BuildTweaks;

/// While the build menu is open, puts a small x onto every filter or search box of the HUD, both
/// the TextMeshPro one and the plain Unity one, which clears the box in one click.
internal static class ClearFilter
{
    /// <summary>
    /// Name of the button object; Find(Mark) finding it means the field already has its x, so each
    /// field gets one.
    /// </summary>
    private const string Mark = "BT_ClearFilter";

    private static float _next;

    internal static void Update()
    {
        if (Time.time < _next || Hud.instance == null) return;
        // Set before the visibility check, so the HUD is looked at at most twice a second whether
        // the menu is open or not.
        _next = Time.time + 0.5f;
        if (!Hud.IsPieceSelectionVisible()) return;

        // Only active fields are searched; a hidden box gets its x on a later pass once it shows.
        foreach (TMP_InputField field in Hud.instance.GetComponentsInChildren<TMP_InputField>(false))
            if (Wants(field.placeholder) && field.transform.Find(Mark) == null)
                Add(field.transform, field.textComponent, () => field.text = "");

        foreach (InputField field in Hud.instance.GetComponentsInChildren<InputField>(false))
            if (Wants(field.placeholder) && field.transform.Find(Mark) == null)
                Add(field.transform, null, () => field.text = "");
    }

    private static bool Wants(Graphic placeholder)
    {
        if (placeholder == null) return false;
        // Any other Graphic gives empty text and never matches.
        string said = placeholder is TMP_Text t ? t.text : placeholder is Text u ? u.text : "";
        // Null text counts as empty; lower case lets "Search" or "Filter" match too.
        said = (said ?? "").ToLowerInvariant();
        return said.Contains("filter") || said.Contains("search");
    }

    private static void Add(Transform field, TMP_Text like, UnityEngine.Events.UnityAction clear)
    {
        // Anchored to the field's right edge so that it stays there when the field is resized.
        GameObject go = new(Mark, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(field, false);

        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = new Vector2(1, 0.5f);
        r.anchorMax = new Vector2(1, 0.5f);
        r.pivot = new Vector2(1, 0.5f);
        r.anchoredPosition = new Vector2(-4, 0);
        // Field height less 8, kept to 14..26: 30 gives 22, 20 gives 14, 40 gives 26.
        float size = Mathf.Clamp(((RectTransform)field).rect.height - 8f, 14f, 26f);
        r.sizeDelta = new Vector2(size, size);

        Image bg = go.GetComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.45f);

        Button b = go.GetComponent<Button>();
        ColorBlock c = b.colors;
        c.highlightedColor = new Color(1f, 0.8f, 0.4f, 1f);
        c.pressedColor = new Color(1f, 0.7f, 0.3f, 1f);
        b.colors = c;
        b.onClick.AddListener(clear);

        // The x borrows the field's own font when it has one.
        GameObject t = new("x", typeof(RectTransform), typeof(TextMeshProUGUI));
        t.transform.SetParent(go.transform, false);
        RectTransform tr = (RectTransform)t.transform;
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        TextMeshProUGUI txt = t.GetComponent<TextMeshProUGUI>();
        if (like != null) txt.font = like.font;
        txt.text = "x";
        // Three quarters of the box: a 22 box gets a 16.5 font.
        txt.fontSize = size * 0.75f;
        txt.fontStyle = FontStyles.Bold;
        txt.alignment = TextAlignmentOptions.Center;
        txt.color = new Color(0.95f, 0.72f, 0.3f);
        // Off so that clicks fall through the text to the button's Image.
        txt.raycastTarget = false;

        Plugin.Log.LogInfo("[filter] clear button added to the build menu's " + field.name);
    }
}
