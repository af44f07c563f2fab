/*
 * Tokenizes a spreadsheet formula in two passes. The first pass walks the characters after '='
 * once, using four modes (quoted string, quoted sheet path, bracketed part, error literal) and a
 * stack of open functions, subexpressions and array rows, and emits raw tokens. The second pass
 * turns whitespace into intersection operators or drops it, decides whether + and - are prefix or
 * infix, and gives operands their subtype. The token list is fixed after construction and is what
 * enumeration returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ExcelFormulaParser {
   /// <summary>
   /// Splits an Excel formula (text starting with '=') into tokens: operands (text, numbers,
   /// logicals, errors, ranges), functions and subexpressions with their start and stop, arguments,
   /// operators and whitespace. Text without a leading '=' is one text operand.
   /// </summary>
   public class ExcelFormula : IEnumerable<ExcelFormulaToken> {
      private readonly string formula;
      private readonly List<ExcelFormulaToken> tokens = new List<ExcelFormulaToken>();

      public ExcelFormula(string formula) {
         if (formula == null) throw new ArgumentNullException("formula");
         // Blanks are trimmed before the '=' check, so "  =1" is still parsed as a formula.
         this.formula = formula.Trim();
         Parse();
      }

      private static bool IsScientificMantissa(string text) {
         // "1E", "1.5E" and the like: a following + or - belongs to the number.
         if (text.Length < 2 || char.ToUpperInvariant(text[text.Length - 1]) != 'E') return false;
         // The mantissa must start with a digit from 1 to 9: "1E" and "2.5E" qualify, while "0.5E"
         // does not.
         if (text[0] < '1' || text[0] > '9') return false;
         string rest = text.Substring(1, text.Length - 2);
         if (rest.Length == 0) return true;
         // After the first digit only a '.' followed by at least one digit may come: "12E" fails
         // because rest is "2", and "1.E" fails because rest is just ".".
         if (rest[0] != '.' || rest.Length < 2) return false;
         for (int i = 1; i < rest.Length; i++)
            if (!char.IsDigit(rest[i])) return false;
         return true;
      }

      private static ExcelFormulaTokenSubtype OperandSubtype(string value) {
         double d;
         // Parsing uses the invariant culture, so "1.5" is a Number and "1,5" is not. Anything
         // else that is neither TRUE nor FALSE, such as "A1" or a name, becomes Range.
         if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return ExcelFormulaTokenSubtype.Number;
         if (string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "FALSE", StringComparison.OrdinalIgnoreCase))
            return ExcelFormulaTokenSubtype.Logical;
         return ExcelFormulaTokenSubtype.Range;
      }

      private void Parse() {
         // Also covers "=" alone (length 1): the result is a single Text operand holding "=".
         if (formula.Length < 2 || formula[0] != '=') {
            tokens.Add(new ExcelFormulaToken(formula, ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Text));
            return;
         }

         var raw = new List<ExcelFormulaToken>();
         var stack = new Stack<ExcelFormulaToken>();
         var token = new StringBuilder();
         // At most one of these modes is active at a time; each consumes characters up to its
         // closing mark and bypasses the switch below.
         bool inString = false, inPath = false, inRange = false, inError = false;
         // Starts at 1 to skip the leading '='.
         int i = 1;

         // Called before most punctuation, so that text gathered so far becomes an operand without
         // a subtype; the second pass assigns one.
         Action flushOperand = () => {
            if (token.Length > 0) {
               raw.Add(new ExcelFormulaToken(token.ToString(), ExcelFormulaTokenType.Operand));
               token.Length = 0;
            }
         };

         while (i < formula.Length) {
            char c = formula[i];

            if (inString) {
               if (c == '"') {
                  // A doubled quote inside a string is one literal quote: "a""b" yields the text
                  // a"b.
                  if (i + 1 < formula.Length && formula[i + 1] == '"') { token.Append('"'); i += 2; continue; }
                  inString = false;
                  // The closing quote emits the text operand even when it is empty, so "" gives an
                  // empty Text operand.
                  raw.Add(new ExcelFormulaToken(token.ToString(), ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Text));
                  token.Length = 0;
               } else token.Append(c);
               i++;
               continue;
            }
            if (inPath) {
               token.Append(c);
               if (c == '\'') {
                  // Sheet paths keep their quotes, including doubled ones, in the token, and the
                  // text after the closing quote joins the same operand: 'My''Sheet'!A1 stays one
                  // operand.
                  if (i + 1 < formula.Length && formula[i + 1] == '\'') { token.Append('\''); i++; } else inPath = false;
               }
               i++;
               continue;
            }
            if (inRange) {
               token.Append(c);
               // The first ']' ends this mode, and the bracketed text stays part of the current
               // operand, as in Table1[Col].
               if (c == ']') inRange = false;
               i++;
               continue;
            }
            if (inError) {
               token.Append(c);
               string e = token.ToString();
               // An error literal ends as soon as its text equals one of the seven codes; text
               // after '#' that never matches keeps consuming to the end of the formula.
               if (e == "#NULL!" || e == "#DIV/0!" || e == "#VALUE!" || e == "#REF!" || e == "#NAME?" || e == "#NUM!" || e == "#N/A") {
                  inError = false;
                  raw.Add(new ExcelFormulaToken(e, ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Error));
                  token.Length = 0;
               }
               i++;
               continue;
            }

            // Keeps an exponent sign inside the number: in "1E+3" the '+' is appended to the token
            // instead of becoming an operator.
            if ((c == '+' || c == '-') && token.Length > 1 && IsScientificMantissa(token.ToString())) {
               token.Append(c);
               i++;
               continue;
            }

            switch (c) {
               case '"':
                  flushOperand();
                  inString = true;
                  break;
               case '\'':
                  flushOperand();
                  token.Append(c);
                  inPath = true;
                  break;
               case '[':
                  token.Append(c);
                  inRange = true;
                  break;
               case '#':
                  flushOperand();
                  token.Append(c);
                  inError = true;
                  break;
               case '{':
                  flushOperand();
                  // '{' opens both an ARRAY and its first ARRAYROW, each pushed and emitted, so to
                  // a consumer an array looks like nested function calls.
                  stack.Push(new ExcelFormulaToken("ARRAY", ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start));
                  raw.Add(stack.Peek());
                  stack.Push(new ExcelFormulaToken("ARRAYROW", ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start));
                  raw.Add(stack.Peek());
                  break;
               // ';' ends the current row and starts the next, with an Argument before the row
               // stop. So {1;2} gives ARRAY start, ARRAYROW start, 1, ",", ARRAYROW stop, ARRAYROW
               // start, 2, then two stops.
               case ';':
                  flushOperand();
                  raw.Add(new ExcelFormulaToken(",", ExcelFormulaTokenType.Argument));
                  raw.Add(new ExcelFormulaToken("ARRAYROW", ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Stop));
                  if (stack.Count > 0) stack.Pop();
                  stack.Push(new ExcelFormulaToken("ARRAYROW", ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start));
                  raw.Add(stack.Peek());
                  break;
               case '}':
                  flushOperand();
                  // Two stops, one for the open row and one for the array, each popping its
                  // opener; their values are empty, unlike the named stop emitted for ';'.
                  raw.Add(new ExcelFormulaToken("", ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Stop));
                  if (stack.Count > 0) stack.Pop();
                  raw.Add(new ExcelFormulaToken("", ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Stop));
                  if (stack.Count > 0) stack.Pop();
                  break;
               case ' ':
               case '\n':
                  flushOperand();
                  int start = i;
                  while (i + 1 < formula.Length && (formula[i + 1] == ' ' || formula[i + 1] == '\n')) i++;
                  raw.Add(new ExcelFormulaToken(formula.Substring(start, i - start + 1), ExcelFormulaTokenType.Whitespace));
                  break;
               case '>':
               case '<':
                  flushOperand();
                  // The two-character comparisons >=, <= and <> are taken as one token; this i++
                  // plus the loop's i++ skip both characters.
                  if (i + 1 < formula.Length && (formula[i + 1] == '=' || (c == '<' && formula[i + 1] == '>'))) {
                     raw.Add(new ExcelFormulaToken(formula.Substring(i, 2), ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Logical));
                     i++;
                  } else
                     raw.Add(new ExcelFormulaToken(c.ToString(), ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Logical));
                  break;
               case '=':
                  flushOperand();
                  // An '=' after the first character is the equality comparison.
                  raw.Add(new ExcelFormulaToken("=", ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Logical));
                  break;
               case '+':
               case '-':
               case '*':
               case '/':
               case '^':
                  flushOperand();
                  // The second pass gives these the Math subtype or turns + and - into prefix
                  // operators.
                  raw.Add(new ExcelFormulaToken(c.ToString(), ExcelFormulaTokenType.OperatorInfix));
                  break;
               case '&':
                  flushOperand();
                  raw.Add(new ExcelFormulaToken("&", ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Concatenation));
                  break;
               case '%':
                  flushOperand();
                  raw.Add(new ExcelFormulaToken("%", ExcelFormulaTokenType.OperatorPostfix));
                  break;
               case '(':
                  // Text right before '(' is a function name and is taken from the buffer instead
                  // of becoming an operand: SUM(A1) pushes a Function start named SUM, while a
                  // bare '(' opens a Subexpression.
                  if (token.Length > 0) {
                     stack.Push(new ExcelFormulaToken(token.ToString(), ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start));
                     token.Length = 0;
                  } else
                     stack.Push(new ExcelFormulaToken("", ExcelFormulaTokenType.Subexpression, ExcelFormulaTokenSubtype.Start));
                  raw.Add(stack.Peek());
                  break;
               case ',':
                  flushOperand();
                  // A comma directly inside a function call separates arguments; elsewhere, as in
                  // (A1,B1), it is the union operator.
                  if (stack.Count > 0 && stack.Peek().Type == ExcelFormulaTokenType.Function)
                     raw.Add(new ExcelFormulaToken(",", ExcelFormulaTokenType.Argument));
                  else
                     raw.Add(new ExcelFormulaToken(",", ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Union));
                  break;
               case ')':
                  flushOperand();
                  // The stop copies the type of the popped opener so consumers can pair them; an
                  // unmatched ')' emits nothing.
                  if (stack.Count > 0) {
                     var open = stack.Pop();
                     raw.Add(new ExcelFormulaToken("", open.Type, ExcelFormulaTokenSubtype.Stop));
                  }
                  break;
               default:
                  token.Append(c);
                  break;
            }
            i++;
         }
         // Whatever is still buffered at the end becomes the last operand, and an unterminated
         // string keeps the Text subtype.
         if (token.Length > 0)
            raw.Add(new ExcelFormulaToken(token.ToString(), ExcelFormulaTokenType.Operand,
               inString ? ExcelFormulaTokenSubtype.Text : ExcelFormulaTokenSubtype.Nothing));

         // Second pass: whitespace between operands is the intersection operator, + and - are
         // prefix operators where no operand stands before them, operands get their subtype.
         for (int n = 0; n < raw.Count; n++) {
            var t = raw[n];
            var prev = tokens.Count > 0 ? tokens[tokens.Count - 1] : null;
            if (t.Type == ExcelFormulaTokenType.Whitespace) {
               var next = n + 1 < raw.Count ? raw[n + 1] : null;
               // Whitespace becomes an intersection only between something that ends an operand
               // and something that starts one. "A1:B2 B1:C3" yields an intersection, while the
               // blank in "SUM( A1)" is dropped.
               bool prevEnds = prev != null && (prev.Type == ExcelFormulaTokenType.Operand || prev.Subtype == ExcelFormulaTokenSubtype.Stop || prev.Type == ExcelFormulaTokenType.OperatorPostfix);
               bool nextStarts = next != null && (next.Type == ExcelFormulaTokenType.Operand || next.Subtype == ExcelFormulaTokenSubtype.Start || next.Type == ExcelFormulaTokenType.OperatorPrefix);
               if (prevEnds && nextStarts)
                  tokens.Add(new ExcelFormulaToken("", ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Intersection));
               continue;
            }
            if (t.Type == ExcelFormulaTokenType.OperatorInfix && (t.Value == "+" || t.Value == "-")) {
               // prev is the last token already output, so dropped whitespace is skipped over: in
               // "=1+ -2" the '-' follows the infix '+' and becomes a prefix operator.
               bool afterOperand = prev != null && (prev.Type == ExcelFormulaTokenType.Operand || prev.Subtype == ExcelFormulaTokenSubtype.Stop || prev.Type == ExcelFormulaTokenType.OperatorPostfix);
               if (!afterOperand) {
                  // A unary minus becomes OperatorPrefix, and a unary plus is left out of the
                  // output: "=+A1" yields only the A1 operand.
                  if (t.Value == "-") { t.Type = ExcelFormulaTokenType.OperatorPrefix; t.Subtype = ExcelFormulaTokenSubtype.Nothing; tokens.Add(t); }
                  continue; // a unary plus changes nothing
               }
               t.Subtype = ExcelFormulaTokenSubtype.Math;
            } else if (t.Type == ExcelFormulaTokenType.OperatorInfix && t.Subtype == ExcelFormulaTokenSubtype.Nothing) {
               // Remaining infix operators without a subtype (*, / and ^) get Math; comparisons, &
               // and unions already carry their own subtype.
               t.Subtype = ExcelFormulaTokenSubtype.Math;
            } else if (t.Type == ExcelFormulaTokenType.Operand && t.Subtype == ExcelFormulaTokenSubtype.Nothing) {
               // Only operands from flushOperand or from the final buffer reach here untyped;
               // strings and errors already carry Text or Error.
               t.Subtype = OperandSubtype(t.Value);
            } else if (t.Type == ExcelFormulaTokenType.Function && t.Value.StartsWith("@")) {
               // A leading '@' is dropped from function names, so @SUM( yields a function named
               // SUM.
               t.Value = t.Value.Substring(1);
            }
            tokens.Add(t);
         }
      }

      /// <summary>
      /// Enumeration yields the tokens in formula order from the list built once by Parse in the
      /// constructor.
      /// </summary>
      public IEnumerator<ExcelFormulaToken> GetEnumerator() { return tokens.GetEnumerator(); }
      IEnumerator IEnumerable.GetEnumerator() { return tokens.GetEnumerator(); }
   }
}
