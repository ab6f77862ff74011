// Stand-in for Mods Menu (com.belretec.modsmenu), the in-game mods panel: it keeps each mod's section
// and, when the panel opens, the rows the section builds.
using System;
using System.Collections.Generic;

namespace ModsMenu
{
    public sealed record Row(string Kind, string Text, Action OnClick = null, string Tooltip = null);

    public sealed class SectionBuilder
    {
        public List<Row> Rows { get; } = new List<Row>();

        public void AddSubheader(string text) => Rows.Add(new Row("subheader", text));
        public void AddLabel(string text) => Rows.Add(new Row("label", text));
        public void AddButton(string label, Action onClick, string tooltip) => Rows.Add(new Row("button", label, onClick, tooltip));
    }

    public static class ModsMenuApi
    {
        private static readonly Dictionary<string, Action<SectionBuilder>> Sections = new Dictionary<string, Action<SectionBuilder>>();

        public static void AddSection(string id, Action<SectionBuilder> build) => Sections[id] = build;

        // Opens the section's panel: builds its rows afresh. Null when no mod added that section.
        public static SectionBuilder Open(string id)
        {
            if (!Sections.TryGetValue(id, out Action<SectionBuilder> build)) return null;
            var b = new SectionBuilder();
            build(b);
            return b;
        }
    }
}
