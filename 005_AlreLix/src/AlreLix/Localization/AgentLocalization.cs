/*
 * Holds the current UI language and translates single texts or whole WPF element trees into it
 * from a table embedded in the assembly. The table loads once, when the class is first used. T
 * looks a text up in any column and returns that row's cell for the current language. SetLanguage
 * raises LanguageChanged, so listeners can run Apply again on their windows; Apply sets the flow
 * direction and walks the logical tree, translating each text it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AlreLix.Localization
{
    /// <summary>
    /// The numeric value of each member is its column index in the table: English 0, Persian 1,
    /// Arabic 2.
    /// </summary>
    public enum AgentLanguage
    {
        English,
        Persian,
        Arabic
    }

    /// <summary>
    /// Texts of the tray menu and windows in English, Persian and Arabic (table texts.tsv). A text is looked up in
    /// every column, so a window already shown in one language can be turned into another.
    /// </summary>
    public static class AgentLocalization
    {
        private static readonly List<string[]> Table = LoadTable();

        public static event EventHandler LanguageChanged;

        public static AgentLanguage CurrentLanguage { get; private set; } = AgentLanguage.English;

        public static FlowDirection FlowDirection =>
            CurrentLanguage == AgentLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        public static void SetLanguage(string language)
        {
            // Parsing ignores case, and a null or unknown name falls back to English: "persian"
            // gives Persian, "French" gives English.
            var value = Enum.TryParse(language, true, out AgentLanguage parsed) ? parsed : AgentLanguage.English;
            // No event is raised when the language does not change, so handlers do not translate
            // again for nothing.
            if (value == CurrentLanguage)
            {
                return;
            }

            CurrentLanguage = value;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        public static string T(string text)
        {
            // Only whole cells match, in any column, and the first matching row wins. A text found
            // in a row's Persian cell therefore gives that row's Arabic cell when the language is
            // Arabic.
            var row = Table.FirstOrDefault(r => r.Contains(text));
            // A text found in no row comes back unchanged.
            return row == null ? text : row[(int)CurrentLanguage];
        }

        /// <summary>Translates the titles, texts, contents and headers of a window and sets its direction.</summary>
        public static void Apply(FrameworkElement root)
        {
            // Only the root is set; children take the direction through WPF property inheritance
            // unless they set their own.
            root.FlowDirection = FlowDirection;
            Translate(root);
        }

        /// <summary>
        /// Recursive. The switch handles text that depends on the type, then string content is
        /// translated, then each logical child is visited.
        /// </summary>
        private static void Translate(object element)
        {
            switch (element)
            {
                case Window window:
                    window.Title = T(window.Title);
                    break;
                case TextBlock textBlock:
                    textBlock.Text = T(textBlock.Text);
                    break;
                // Only headers that are plain strings are translated here.
                case HeaderedContentControl headered when headered.Header is string header:
                    headered.Header = T(header);
                    break;
                case DataGrid grid:
                    // Columns are not elements, so their string headers are translated here.
                    foreach (var column in grid.Columns.Where(c => c.Header is string))
                    {
                        column.Header = T((string)column.Header);
                    }

                    break;
            }

            // Runs after the switch, so a Window or a headered control with string content has
            // both its title or header and its content translated.
            if (element is ContentControl { Content: string content } control)
            {
                control.Content = T(content);
            }

            // Plain strings among the children are not DependencyObjects and match no case, so the
            // walk ends at them.
            if (element is DependencyObject dependencyObject)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(dependencyObject))
                {
                    Translate(child);
                }
            }
        }

        /// <summary>
        /// Splits the text on LF and drops a trailing CR, so CRLF files also load. Empty lines and
        /// lines starting with # are skipped, and each remaining line is split into cells on tabs.
        /// </summary>
        private static List<string[]> LoadTable()
        {
            // If no resource has this name, the stream is null, the StreamReader throws and the
            // class fails to initialize.
            using var stream = typeof(AgentLocalization).Assembly.GetManifestResourceStream("AlreLix.Localization.texts.tsv");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Split('\n')
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.TrimEnd('\r').Split('\t'))
                .ToList();
        }
    }
}
