/*
 * Supplies the colours, title bar style and menu renderer that forms use for a light or dark
 * appearance. Mode picks the theme; in System mode the per-user Windows setting is read from the
 * registry on every check. Each colour property recomputes IsDark when read, so a change of Mode
 * only affects controls that read the colours again.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VBIRecorder
{
    public enum ThemeMode
    {
        System,
        Light,
        Dark
    }

    public static class ThemeManager
    {
        public static ThemeMode Mode { get; set; } = ThemeMode.System;

        /// <summary>
        /// In System mode this reads the registry on every access, and each colour property below
        /// goes through it.
        /// </summary>
        public static bool IsDark =>
            Mode == ThemeMode.Dark ||
            (Mode == ThemeMode.System && SystemIsDark);

        /// <summary>
        /// A missing key or value counts as light: the default 1 applies when AppsUseLightTheme is
        /// absent, and only an integer 0 means dark. Any exception also yields false.
        /// </summary>
        public static bool SystemIsDark
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    {
                        if (key == null) return false;
                        object val = key.GetValue("AppsUseLightTheme", 1);
                        return val is int v && v == 0;
                    }
                }
                catch { return false; }
            }
        }

        // Colours — used by forms at runtime instead of hardcoded values
        public static Color FormBackground =>
            IsDark ? Color.FromArgb(30, 30, 30) : SystemColors.Control;

        public static Color InputBackground =>
            IsDark ? Color.FromArgb(51, 51, 51) : SystemColors.Window;

        public static Color ForegroundText =>
            IsDark ? Color.FromArgb(212, 212, 212) : SystemColors.ControlText;

        public static Color SeparatorColor =>
            IsDark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(200, 200, 200);

        public static Color MenuBackground =>
            IsDark ? Color.FromArgb(30, 30, 30) : SystemColors.Menu;

        /// <summary>
        /// The dark variants of the status colours are brighter than the light ones, e.g.
        /// 78,201,176 against DarkGreen's 0,100,0.
        /// </summary>
        public static Color StatusReady =>
            IsDark ? Color.FromArgb(78, 201, 176)
                   : Color.DarkGreen;

        public static Color StatusActive =>
            IsDark ? Color.FromArgb(220, 160, 80)
                   : Color.DarkOrange;

        public static Color StatusError =>
            IsDark ? Color.FromArgb(244, 135, 113)
                   : Color.Red;

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception instead of a return value.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern void DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int val, int size);

        /// <summary>
        /// Sets window attribute 20 to 1 in dark mode and to 0 otherwise. Any failure is swallowed
        /// by the empty catch, leaving the title bar as it was.
        /// </summary>
        public static void ApplyTitleBar(IntPtr handle)
        {
            try
            {
                int dark = IsDark ? 1 : 0;
                DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// A new renderer is created on every read. Dark mode pairs DarkColorTable with the custom
        /// text colours, and light mode uses the default professional look.
        /// </summary>
        public static ToolStripRenderer MenuRenderer =>
            IsDark ? new DarkMenuRenderer() : (ToolStripRenderer)new ToolStripProfessionalRenderer();

        private class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            public DarkMenuRenderer() : base(new DarkColorTable()) { }

            /// <summary>
            /// Enabled items get the same light grey that ForegroundText uses in dark mode;
            /// disabled items get a dim grey.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Enabled
                    ? Color.FromArgb(212, 212, 212)
                    : Color.FromArgb(100, 100, 100);
                base.OnRenderItemText(e);
            }
        }

        /// <summary>
        /// Uses three shades throughout. Bg is used for the strip itself. Surf is used for
        /// drop-downs, the image margin and pressed items. Sel is used for borders, separators,
        /// check backgrounds and selected items.
        /// </summary>
        private class DarkColorTable : ProfessionalColorTable
        {
            private static readonly Color Bg  = Color.FromArgb(30, 30, 30);
            private static readonly Color Surf = Color.FromArgb(45, 45, 45);
            private static readonly Color Sel  = Color.FromArgb(62, 62, 62);

            public override Color MenuBorder                    => Sel;
            public override Color MenuItemBorder                => Sel;
            public override Color MenuItemSelected              => Sel;
            public override Color MenuItemSelectedGradientBegin => Sel;
            public override Color MenuItemSelectedGradientEnd   => Sel;
            public override Color MenuItemPressedGradientBegin  => Surf;
            public override Color MenuItemPressedGradientMiddle => Surf;
            public override Color MenuItemPressedGradientEnd    => Surf;
            public override Color MenuStripGradientBegin        => Bg;
            public override Color MenuStripGradientEnd          => Bg;
            public override Color ToolStripDropDownBackground   => Surf;
            public override Color ImageMarginGradientBegin      => Surf;
            public override Color ImageMarginGradientMiddle     => Surf;
            public override Color ImageMarginGradientEnd        => Surf;
            public override Color SeparatorDark                 => Sel;
            public override Color SeparatorLight                => Sel;
            public override Color CheckBackground               => Sel;
            public override Color CheckSelectedBackground       => Sel;
            public override Color CheckPressedBackground        => Sel;
        }
    }
}
