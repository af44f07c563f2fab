/*
 * Turns a template string into a tree of CodeItem nodes over one Code object. ParseSequence
 * gathers literal text and, at each unescaped '{', calls ParseFv. ParseFv has ExpressionsParser
 * read the expression and, after ':', re-enters ParseSequence in format mode until the first
 * unpaired '}'. All of them advance one shared position passed by ref, and node offsets index the
 * original text.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Parsing.Parsers
{
    /// <summary>
    /// Разбор шаблонов - текста со вставками выражений:
    /// <code>
    /// template    := { text | fv }
    /// fv          := '{' expr [ ':' format ] '}'
    /// format      := { format_text | fv }
    /// </code>
    /// В тексте "{{" и "}}" означают фигурные скобки; в формате "{{" означает '{',
    /// а '}' закрывает вставку. Выражение разбирается по правилам <see cref="ExpressionsParser"/>.
    /// </summary>
    public class TemplatesParser
    {
        internal static readonly GrammarItem Template = new GrammarItem("template");
        internal static readonly GrammarItem Text = new GrammarItem("text");
        internal static readonly GrammarItem Fv = new GrammarItem("fv");
        internal static readonly GrammarItem Format = new GrammarItem("format");
        internal static readonly GrammarItem FormatText = new GrammarItem("format_text");

        /// <summary>
        /// Разобрать шаблон.
        /// </summary>
        public static Code Parse(string template)
        {
            if (template == null)
                throw new ArgumentNullException("template");

            Code code = new Code(template);
            int pos = 0;
            // At the top level the loop stops only at the end of the text, so a lone '}' outside
            // any insertion stays ordinary text.
            code.Body = ParseSequence(code, ref pos, false);
            return code;
        }

        /// <summary>
        /// Текст со вставками: весь шаблон или формат вставки (до закрывающей скобки).
        /// </summary>
        private static CodeItem ParseSequence(Code code, ref int pos, bool inFormat)
        {
            string text = code.Text;
            int start = pos;
            int textStart = pos;
            List<CodeItem> items = new List<CodeItem>();
            while (pos < text.Length)
            {
                char c = text[pos];
                bool doubled = pos + 1 < text.Length && text[pos + 1] == c;
                // An escaped pair is stepped over but not removed, so "a{{b" gives one text node
                // spanning all four characters. In a format only "{{" escapes, and there "}}"
                // closes the insertion at its first brace.
                if (c == '{' && doubled || c == '}' && doubled && !inFormat)
                {
                    pos += 2;
                    continue;
                }
                // pos stays on the '}' so that ParseFv can check and consume it.
                if (c == '}' && inFormat)
                    break;
                if (c == '{')
                {
                    AddText(code, items, textStart, pos, inFormat);
                    items.Add(ParseFv(code, ref pos));
                    textStart = pos;
                    continue;
                }
                pos++;
            }
            // AddText drops empty runs, so "{a}" yields a single Fv child.
            AddText(code, items, textStart, pos, inFormat);

            // For a format the span stops before the closing brace, which the enclosing Fv takes
            // into its own span.
            CodeItem item = new CodeItem(code, inFormat ? Format : Template, start, pos - start);
            item.ChildItems.AddRange(items);
            return item;
        }

        private static void AddText(Code code, List<CodeItem> items, int start, int end, bool inFormat)
        {
            if (end > start)
                items.Add(new CodeItem(code, inFormat ? FormatText : Text, start, end - start));
        }

        private static CodeItem ParseFv(Code code, ref int pos)
        {
            string text = code.Text;
            int start = pos;
            ExpressionsParser parser = new ExpressionsParser(code, pos + 1);
            CodeItem expr = parser.ParseExpr();
            parser.SkipSpaces();
            pos = parser.Position;

            CodeItem format = null;
            if (pos < text.Length && text[pos] == ':')
            {
                pos++;
                format = ParseSequence(code, ref pos, true);
            }
            // pos + 1 makes the reported position 1-based.
            if (pos >= text.Length || text[pos] != '}')
                throw new FormatException(string.Format("Ошибка в шаблоне \"{0}\" (позиция {1}): ожидался символ '}}'.", text, pos + 1));
            pos++;

            CodeItem fv = new CodeItem(code, Fv, start, pos - start);
            fv.ChildItems.Add(expr);
            if (format != null)
                fv.ChildItems.Add(format);
            return fv;
        }
    }
}
