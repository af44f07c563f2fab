/*
 * Turns a parse tree from ExpressionsParser into a tree of delegates once, then runs that tree for
 * each evaluation against the scopes and arithmetic supplied at that time. Compile walks the parse
 * tree recursively and picks a delegate by each node's rule name, so literals are parsed and
 * unquoted only once. Names, properties and function calls, by contrast, are resolved on every
 * run. Evaluate wraps its arguments in a Context that every delegate receives. Variables are read
 * from the local scope first and then the global one, writes and calls always go to the local
 * scope, and IMath is needed only when an operator actually runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Alnotor.Parsing.Parsers;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Выражение, подготовленное к вычислению из дерева разбора (<see cref="ExpressionsParser"/>).
    /// Имена читаются из локальной области, а если там их нет - из глобальной; свойства
    /// читаются и пишутся, функции вызываются через локальную область; операторы
    /// вычисляет <see cref="IMath"/>.
    /// </summary>
    public class CompiledExpression
    {
        /// <summary>
        /// One instance is shared by all expressions evaluated with the single-argument Evaluate,
        /// so a value set in it is seen by every such expression.
        /// </summary>
        private static readonly DefaultGlobalScope defaultGlobalScope = new DefaultGlobalScope();

        /// <summary>
        /// Глобальная область по умолчанию.
        /// </summary>
        public static DefaultGlobalScope DefaultGlobalScope
        {
            get { return defaultGlobalScope; }
        }

        private readonly Func<Context, object> evaluator;

        private CompiledExpression(Func<Context, object> evaluator)
        {
            this.evaluator = evaluator;
        }

        /// <summary>
        /// Подготовить выражение из строки.
        /// </summary>
        public static CompiledExpression Compile(string expression)
        {
            return Compile(ExpressionsParser.Parse(expression).Body);
        }

        /// <summary>
        /// Подготовить выражение из узла дерева разбора (правило "expr" или любое из его частей).
        /// </summary>
        public static CompiledExpression Compile(CodeItem codeItem)
        {
            if (codeItem == null)
                throw new ArgumentNullException("codeItem");
            return new CompiledExpression(CompileItem(codeItem));
        }

        /// <summary>
        /// Вычислить в указанной области с глобальной областью по умолчанию и без
        /// арифметики: операторы в таком выражении дают ошибку.
        /// </summary>
        public object Evaluate(ILocalScope scope)
        {
            // Without IMath, literals, names, properties, calls and assignments still evaluate;
            // negation, arithmetic and comparisons throw only when actually reached.
            return Evaluate(scope, DefaultGlobalScope, null);
        }

        /// <summary>
        /// Вычислить в указанных областях, вычисляя операторы через math.
        /// </summary>
        public object Evaluate(ILocalScope scope, ILocalScope globalScope, IMath math)
        {
            if (scope == null)
                throw new ArgumentNullException("scope");
            // globalScope may be null, in which case names are read from scope alone.
            return evaluator(new Context(scope, globalScope, math));
        }

        private static Func<Context, object> CompileItem(CodeItem item)
        {
            List<CodeItem> children = item.ChildItems;
            // The case labels must match the rule names of the GrammarItem fields in
            // ExpressionsParser; an unknown node throws NotSupportedException at compile time
            // rather than during evaluation.
            switch (item.GrammarItem.ReferenceName)
            {
                case "expr":
                    // An expr node, including one produced by parentheses, just wraps its single
                    // child.
                    return CompileItem(children[0]);

                case "null":
                    return c => null;

                case "true":
                    return c => true;

                case "false":
                    return c => false;

                case "number":
                    {
                        string text = item.GetCode();
                        object value;
                        int intValue;
                        long longValue;
                        // The narrowest type wins: "42" gives int, "3000000000" overflows int and
                        // gives long, and "1.5" fails both integer parses because
                        // NumberStyles.None rejects the point, so it gives double 1.5. Literals
                        // are never signed, since a minus is a separate neg node, and the value is
                        // parsed only once.
                        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out intValue))
                            value = intValue;
                        else if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out longValue))
                            value = longValue;
                        else
                            value = double.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        return c => value;
                    }

                case "string":
                    {
                        string value = Unquote(item.GetCode());
                        return c => value;
                    }

                case "ident":
                    {
                        string name = item.GetCode();
                        // The name is looked up on every run, so the result follows later changes
                        // to the scopes.
                        return c => c.GetVariable(name);
                    }

                case "member":
                    {
                        Func<Context, object> target = CompileItem(children[0]);
                        string name = children[1].GetCode();
                        // The object is evaluated first and its property is then read through the
                        // local scope; a chain like a.b.c nests left to right because the parser
                        // builds it left-deep.
                        return c => c.Local.GetPropertyValue(target(c), name);
                    }

                case "call":
                    {
                        // Child 0 is the function name and the rest are argument expressions,
                        // which are evaluated left to right into a fresh array on every call.
                        string name = children[0].GetCode();
                        List<Func<Context, object>> args = new List<Func<Context, object>>();
                        for (int i = 1; i < children.Count; i++)
                            args.Add(CompileItem(children[i]));
                        return c =>
                        {
                            object[] values = new object[args.Count];
                            for (int i = 0; i < values.Length; i++)
                                values[i] = args[i](c);
                            return c.Local.InvokeFunction(name, values);
                        };
                    }

                case "neg":
                    {
                        Func<Context, object> operand = CompileItem(children[0]);
                        // Negation is computed as 0 minus the operand, so the result type depends
                        // on how IMath subtracts from an int 0.
                        return c => c.Math.Subtract(0, operand(c));
                    }

                case "add":
                case "mul":
                    {
                        Func<Context, object> result = CompileItem(children[0]);
                        // Children alternate operand, operator, operand; folding from the left
                        // makes "8 - 2 - 3" Subtract(Subtract(8, 2), 3) = 3, not 8 - (2 - 3).
                        for (int i = 1; i + 1 < children.Count; i += 2)
                            result = CompileOperator(children[i].GetCode(), result, CompileItem(children[i + 1]));
                        return result;
                    }

                case "compare":
                    // A compare node always has exactly a left operand, an operator and a right
                    // operand, because the parser takes one comparison per level.
                    return CompileOperator(children[1].GetCode(), CompileItem(children[0]), CompileItem(children[2]));

                case "assign":
                    {
                        CodeItem target = children[0];
                        Func<Context, object> value = CompileItem(children[1]);
                        if (target.GrammarItem.ReferenceName == "member")
                        {
                            Func<Context, object> obj = CompileItem(target.ChildItems[0]);
                            string name = target.ChildItems[1].GetCode();
                            // The target object is evaluated before the value, and the assigned
                            // value is returned. So "a = b = 1", which the parser nests right to
                            // left, sets b and then a to 1.
                            return c =>
                            {
                                object o = obj(c);
                                object v = value(c);
                                c.Local.SetPropertyValue(o, name, v);
                                return v;
                            };
                        }
                        else
                        {
                            string name = target.GetCode();
                            return c =>
                            {
                                object v = value(c);
                                // The variable is written to the local scope even when the name
                                // was read from the global one.
                                c.Local.SetVariableValue(name, v);
                                return v;
                            };
                        }
                    }

                default:
                    throw new NotSupportedException("Узел '" + item.GrammarItem.ReferenceName + "' не является выражением: " + item.GetCode());
            }
        }

        private static Func<Context, object> CompileOperator(string op, Func<Context, object> left, Func<Context, object> right)
        {
            // Comparisons use only the sign of IMath.Compare, and the operator text is matched
            // once here rather than on every run.
            switch (op)
            {
                case "+": return c => c.Math.Add(left(c), right(c));
                case "-": return c => c.Math.Subtract(left(c), right(c));
                case "*": return c => c.Math.Multiply(left(c), right(c));
                case "/": return c => c.Math.Divide(left(c), right(c));
                case "==": return c => c.Math.Compare(left(c), right(c)) == 0;
                case "!=": return c => c.Math.Compare(left(c), right(c)) != 0;
                case "<": return c => c.Math.Compare(left(c), right(c)) < 0;
                case ">": return c => c.Math.Compare(left(c), right(c)) > 0;
                case "<=": return c => c.Math.Compare(left(c), right(c)) <= 0;
                case ">=": return c => c.Math.Compare(left(c), right(c)) >= 0;
                default: throw new NotSupportedException("Неизвестный оператор '" + op + "'");
            }
        }

        /// <summary>
        /// Текст строкового литерала без кавычек; '\' берет следующий символ как есть.
        /// </summary>
        private static string Unquote(string literal)
        {
            StringBuilder sb = new StringBuilder();
            // The first and last characters are dropped without checking which quote they are. A
            // backslash takes the next character literally, so 'a\'b' gives a'b and "\n" gives n.
            for (int i = 1; i < literal.Length - 1; i++)
            {
                if (literal[i] == '\\' && i + 1 < literal.Length - 1)
                    i++;
                sb.Append(literal[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Области и арифметика одного вычисления.
        /// </summary>
        private class Context
        {
            public readonly ILocalScope Local;
            private readonly ILocalScope global;
            private readonly IMath math;

            public Context(ILocalScope local, ILocalScope global, IMath math)
            {
                this.Local = local;
                this.global = global;
                this.math = math;
            }

            public IMath Math
            {
                get
                {
                    // Throwing here, rather than in Evaluate, lets expressions without operators
                    // run without IMath.
                    if (math == null)
                        throw new InvalidOperationException("Операторы в выражении недоступны: не задана арифметика (IMath).");
                    return math;
                }
            }

            public object GetVariable(string name)
            {
                // A local name hides a global one; a name that is in neither scope is still asked
                // of the local scope, which decides the result.
                if (global != null && !Local.Contains(name) && global.Contains(name))
                    return global.GetVariableValue(name);
                return Local.GetVariableValue(name);
            }
        }
    }
}
