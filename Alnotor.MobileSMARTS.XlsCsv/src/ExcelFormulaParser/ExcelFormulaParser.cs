using System;

namespace ExcelFormulaParser {
   #region Enumerations

   /// <summary>
   /// Provides the various Excel formula token subtypes.
   /// </summary>
   public enum ExcelFormulaTokenSubtype {
      /// <summary>
      /// Subtypes refine a token type. For example, Start and Stop mark the open and close of a
      /// function or subexpression, and Number or Text describe the kind of operand.
      /// </summary>
      Nothing = 0,
      Start = 1,
      Stop = 2,
      Text = 3,
      Number = 4,
      Logical = 5,
      Error = 6,
      Range = 7,
      Math = 8,
      Concatenation = 9,
      Intersection = 10,
      Union = 11
   }

   /// <summary>
   /// Provides the various Excel formula token types.
   /// </summary>
   public enum ExcelFormulaTokenType {
      /// <summary>
      /// The numeric values are explicit, so reordering members does not change stored or compared
      /// values.
      /// </summary>
      Noop = 0,
      Operand = 1,
      Function = 2,
      Subexpression = 3,
      Argument = 4,
      OperatorPrefix = 5,
      OperatorInfix = 6,
      OperatorPostfix = 7,
      Whitespace = 8,
      Unknown = 9
   }
   #endregion
}
