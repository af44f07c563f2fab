/*
 * Parses expression text by recursive descent, with one method per grammar level. Each method
 * consumes text from a shared cursor and returns a CodeItem that records its rule and span. A
 * level that finds no operator returns its operand unchanged, so the tree has nodes only where an
 * operator, a call or a member access appears. Whitespace is skipped before each token, and Parse
 * requires the whole input to be consumed. Every error is a FormatException carrying a 1-based
 * position. CompiledExpression later walks the resulting tree by rule name.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Parsing.Parsers
{
    /// <summary>
    /// Разбор выражений:
    /// <code>
    /// expr     := assign
    /// assign   := compare [ '=' assign ]                  (слева - имя или путь)
    /// compare  := add [ ('==' | '!=' | '&lt;=' | '&gt;=' | '&lt;' | '&gt;') add ]
    /// add      := mul { ('+' | '-') mul }
    /// mul      := neg { ('*' | '/') neg }
    /// neg      := '-' neg | member
    /// member   := primary { '.' ident }
    /// primary  := number | string | 'null' | 'true' | 'false' | '(' expr ')'
    ///           | ident '(' [ expr { ',' expr } ] ')'     (call)
    ///           | ident
    /// </code>
    /// Строки пишутся в двойных или одинарных кавычках, '\' экранирует следующий символ.
    /// </summary>
    public class ExpressionsParser
    {
        /// <summary>
        /// These names are the strings CompiledExpression switches on, so changing one means
        /// changing both.
        /// </summary>
        internal static readonly GrammarItem Expr = new GrammarItem("expr");
        internal static readonly GrammarItem Assign = new GrammarItem("assign");
        internal static readonly GrammarItem Compare = new GrammarItem("compare");
        internal static readonly GrammarItem Add = new GrammarItem("add");
        internal static readonly GrammarItem Mul = new GrammarItem("mul");
        internal static readonly GrammarItem Neg = new GrammarItem("neg");
        internal static readonly GrammarItem Member = new GrammarItem("member");
        internal static readonly GrammarItem Call = new GrammarItem("call");
        internal static readonly GrammarItem Ident = new GrammarItem("ident");
        internal static readonly GrammarItem Op = new GrammarItem("op");
        internal static readonly GrammarItem Number = new GrammarItem("number");
        internal static readonly GrammarItem String = new GrammarItem("string");
        internal static readonly GrammarItem Null = new GrammarItem("null");
        internal static readonly GrammarItem True = new GrammarItem("true");
        internal static readonly GrammarItem False = new GrammarItem("false");

        private readonly Code code;
        private readonly string text;
        private int pos;

        /// <summary>
        /// Starting at any offset lets an expression be parsed inside a larger text, with Position
        /// then telling where it ended.
        /// </summary>
        internal ExpressionsParser(Code code, int pos)
        {
            this.code = code;
            this.text = code.Text;
            this.pos = pos;
        }

        /// <summary>
        /// Текущая позиция разбора.
        /// </summary>
        internal int Position
        {
            get { return pos; }
        }

        /// <summary>
        /// Разобрать строку, целиком состоящую из одного выражения.
        /// </summary>
        public static Code Parse(string expression)
        {
            if (expression == null)
                throw new ArgumentNullException("expression");

            Code code = new Code(expression);
            ExpressionsParser parser = new ExpressionsParser(code, 0);
            code.Body = parser.ParseExpr();
            parser.SkipSpaces();
            // Leftover text fails: in "1 2" the 1 is parsed, then the 2 is reported at position 3.
            if (parser.pos < expression.Length)
                throw parser.Error("лишний символ '" + expression[parser.pos] + "'");
            return code;
        }

        internal CodeItem ParseExpr()
        {
            CodeItem inner = ParseAssign();
            // The result is always wrapped in an expr node, so a parenthesized expression has the
            // rule expr rather than its inner rule.
            return Node(Expr, inner.Start, inner.End, inner);
        }

        private CodeItem ParseAssign()
        {
            CodeItem left = ParseCompare();
            SkipSpaces();
            // A following "==" means a second comparison was left over rather than an assignment;
            // it is left for the caller, which then fails on it.
            if (Peek(0) == '=' && Peek(1) != '=')
            {
                string target = left.GrammarItem.ReferenceName;
                // Only a bare name or a member path qualifies: "1 = 2" and "(a) = 1" both fail,
                // the latter because parentheses give an expr node.
                if (target != "ident" && target != "member")
                    throw Error("присвоить можно только переменной или свойству");
                pos++;
                // Right recursion makes "a = b = 1" parse as a = (b = 1).
                CodeItem right = ParseAssign();
                return Node(Assign, left.Start, right.End, left, right);
            }
            return left;
        }

        private CodeItem ParseCompare()
        {
            CodeItem left = ParseAdd();
            SkipSpaces();
            int opLength = 0;
            // Two-character operators are checked first so that "<=" is not read as "<"; only one
            // comparison is taken, and a second one is left for the caller to reject.
            if (Peek(0) == '=' && Peek(1) == '=' || Peek(0) == '!' && Peek(1) == '='
                || (Peek(0) == '<' || Peek(0) == '>') && Peek(1) == '=')
                opLength = 2;
            else if (Peek(0) == '<' || Peek(0) == '>')
                opLength = 1;
            if (opLength == 0)
                return left;

            CodeItem op = new CodeItem(code, Op, pos, opLength);
            pos += opLength;
            CodeItem right = ParseAdd();
            return Node(Compare, left.Start, right.End, left, op, right);
        }

        private CodeItem ParseAdd()
        {
            return ParseChain(Add, '+', '-', true);
        }

        private CodeItem ParseMul()
        {
            return ParseChain(Mul, '*', '/', false);
        }

        /// <summary>
        /// Цепочка операндов одного приоритета: операнд, оператор, операнд...
        /// </summary>
        private CodeItem ParseChain(GrammarItem rule, char op1, char op2, bool additive)
        {
            List<CodeItem> items = new List<CodeItem>();
            // add chains mul operands and mul chains neg operands, which gives * and / higher
            // precedence; the list keeps operands and operator nodes alternating, which the
            // compiler's left fold relies on.
            items.Add(additive ? ParseMul() : ParseNeg());
            while (true)
            {
                SkipSpaces();
                char c = Peek(0);
                if (c != op1 && c != op2)
                    break;
                items.Add(new CodeItem(code, Op, pos, 1));
                pos++;
                items.Add(additive ? ParseMul() : ParseNeg());
            }
            // A single operand is returned as it is, so "x" yields an ident rather than an add
            // node.
            if (items.Count == 1)
                return items[0];
            return Node(rule, items[0].Start, items[items.Count - 1].End, items.ToArray());
        }

        private CodeItem ParseNeg()
        {
            SkipSpaces();
            // A minus binds more loosely than member access: "-a.b" is -(a.b), and "--1" nests two
            // neg nodes.
            if (Peek(0) == '-')
            {
                int start = pos;
                pos++;
                CodeItem operand = ParseNeg();
                return Node(Neg, start, operand.End, operand);
            }
            return ParseMember();
        }

        private CodeItem ParseMember()
        {
            CodeItem item = ParsePrimary();
            while (true)
            {
                SkipSpaces();
                if (Peek(0) != '.')
                    break;
                pos++;
                SkipSpaces();
                CodeItem name = ParseIdent();
                // Each step wraps the previous item, so "a.b.c" becomes member(member(a, b), c);
                // spaces are allowed around the point.
                item = Node(Member, item.Start, name.End, item, name);
            }
            return item;
        }

        private CodeItem ParsePrimary()
        {
            SkipSpaces();
            int start = pos;
            char c = Peek(0);

            if (char.IsDigit(c))
            {
                while (char.IsDigit(Peek(0)))
                    pos++;
                // A point counts as part of the number only when a digit follows it, so "1.5" is
                // one literal while in "1.x" the point starts a member access.
                if (Peek(0) == '.' && char.IsDigit(Peek(1)))
                {
                    pos++;
                    while (char.IsDigit(Peek(0)))
                        pos++;
                }
                return new CodeItem(code, Number, start, pos - start);
            }

            if (c == '"' || c == '\'')
            {
                pos++;
                while (pos < text.Length && text[pos] != c)
                    pos += text[pos] == '\\' ? 2 : 1;
                // Reaching the end, including when a trailing backslash jumps past it, means the
                // quote was never closed.
                if (pos >= text.Length)
                    throw Error("не закрыта строка");
                pos++;
                return new CodeItem(code, String, start, pos - start);
            }

            if (c == '(')
            {
                pos++;
                CodeItem inner = ParseExpr();
                Expect(')');
                return inner;
            }

            CodeItem ident = ParseIdent();
            // Keywords are matched against the whole identifier, so "nullable" stays an ident.
            switch (ident.GetCode())
            {
                case "null":
                    return new CodeItem(code, Null, start, ident.End - start);
                case "true":
                    return new CodeItem(code, True, start, ident.End - start);
                case "false":
                    return new CodeItem(code, False, start, ident.End - start);
            }

            SkipSpaces();
            // Spaces may sit between the name and the opening parenthesis, so "f (1)" is a call.
            if (Peek(0) != '(')
                return ident;

            List<CodeItem> items = new List<CodeItem>();
            items.Add(ident);
            pos++;
            SkipSpaces();
            // "f()" yields a call node whose only child is the name; each argument is parsed as a
            // full expr, so assignments and comparisons are allowed as arguments.
            if (Peek(0) != ')')
            {
                items.Add(ParseExpr());
                SkipSpaces();
                while (Peek(0) == ',')
                {
                    pos++;
                    items.Add(ParseExpr());
                    SkipSpaces();
                }
            }
            Expect(')');
            return Node(Call, start, pos, items.ToArray());
        }

        private CodeItem ParseIdent()
        {
            int start = pos;
            if (!(char.IsLetter(Peek(0)) || Peek(0) == '_'))
                throw Error(pos < text.Length ? "неожиданный символ '" + text[pos] + "'" : "ожидалось выражение");
            while (char.IsLetterOrDigit(Peek(0)) || Peek(0) == '_')
                pos++;
            return new CodeItem(code, Ident, start, pos - start);
        }

        private void Expect(char c)
        {
            SkipSpaces();
            if (Peek(0) != c)
                throw Error("ожидался символ '" + c + "'");
            pos++;
        }

        internal void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }

        private char Peek(int offset)
        {
            // Past the end this returns the null character, which matches none of the expected
            // characters, so callers need no bounds checks.
            return pos + offset < text.Length ? text[pos + offset] : '\0';
        }

        private CodeItem Node(GrammarItem rule, int start, int end, params CodeItem[] children)
        {
            CodeItem item = new CodeItem(code, rule, start, end - start);
            item.ChildItems.AddRange(children);
            return item;
        }

        private FormatException Error(string message)
        {
            // pos is zero-based, so one is added for the message.
            return new FormatException(string.Format("Ошибка в выражении \"{0}\" (позиция {1}): {2}.", text, pos + 1, message));
        }
    }
}
