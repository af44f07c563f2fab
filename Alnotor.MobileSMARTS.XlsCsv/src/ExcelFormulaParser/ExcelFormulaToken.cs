using System;

namespace ExcelFormulaParser {
   /// <summary>
   /// One token of an Excel formula: its text, type and subtype.
   /// </summary>
   public class ExcelFormulaToken {
      public ExcelFormulaToken(string value, ExcelFormulaTokenType type)
         : this(value, type, ExcelFormulaTokenSubtype.Nothing) {
      }

      public ExcelFormulaToken(string value, ExcelFormulaTokenType type, ExcelFormulaTokenSubtype subtype) {
         Value = value;
         Type = type;
         Subtype = subtype;
      }

      /// <summary>
      /// The token text: a reference such as "B2:B5", a function name, an operator or a literal.
      /// </summary>
      public string Value { get; internal set; }

      public ExcelFormulaTokenType Type { get; internal set; }

      public ExcelFormulaTokenSubtype Subtype { get; internal set; }

      public override string ToString() {
         return Value;
      }
   }
}
