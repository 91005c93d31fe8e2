using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace BriviMex.App
{
    /// <summary>
    /// The app's themes: a Fluent theme variant plus the few brushes the window looks up by key
    /// (Panel, Muted, Warn, Focus).
    /// </summary>
    public static class ThemePalette
    {
        /// <summary>In toggle order; the first is the default for an unknown id.</summary>
        private static readonly string[] m_vThemeIds = { "dark", "light" };

        public static string NextThemeId(string strThemeId)
        {
            // An unknown id gives -1, so the toggle goes to the first theme.
            int i = Array.IndexOf(m_vThemeIds, strThemeId);
            return m_vThemeIds[(i + 1) % m_vThemeIds.Length];
        }

        public static void Apply(Application app, Window w, string strThemeId)
        {
            bool bLight = strThemeId == "light";
            ThemeVariant tv = bLight ? ThemeVariant.Light : ThemeVariant.Dark;
            // Without an application (a window built outside App), the brushes go to the window,
            // where its own lookups still find them.
            IResourceDictionary res = app != null ? app.Resources : w.Resources;
            if (app != null) app.RequestedThemeVariant = tv;
            if (w != null) w.RequestedThemeVariant = tv;
            res["Panel"] = new SolidColorBrush(Color.Parse(bLight ? "#FFF1F3F6" : "#FF232833"));
            res["Muted"] = new SolidColorBrush(Color.Parse(bLight ? "#FF5C6673" : "#FF9AA4B2"));
            res["Warn"] = new SolidColorBrush(Color.Parse(bLight ? "#FFB3261E" : "#FFFF8A73"));
            res["Focus"] = new SolidColorBrush(Color.Parse(bLight ? "#FF1A5FB4" : "#FF62A0EA"));
        }
    }
}
