/*
 * Evaluates templates through Session.ActiveSession: NewDocument puts a two-item document under
 * "Document" and its first item under "Item", and each test reads those names back through
 * ProcessTemplate, FindTemplateValue or SetTemplateValue. The session is shared state, so every
 * test sets the objects it reads first.
 */
using System;
using System.Collections;
using Alnotor.Data;
using Alnotor.Parsing;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>The export and import templates of 007, evaluated by its Session through Alnotor.Parsing.</summary>
    public class SessionTemplateTests
    {
        /// <summary>
        /// Lenient carries the attribute that turns a missing member into an empty value. Strict
        /// has the same field without it.
        /// </summary>
        [IgnoreMissingMemberExceptions]
        public class Lenient { public string Name = "a"; }

        public class Strict { public string Name = "a"; }

        static Document NewDocument()
        {
            var doc = new Document { Name = "Приход 5", CreateDate = new DateTime(2024, 3, 5, 14, 7, 0) };
            doc.CurrentItems.Add(new DocumentItem { ProductId = "P1", DeclaredQuantity = 5, CurrentQuantity = 2 });
            doc.CurrentItems.Add(new DocumentItem { ProductId = "P2", DeclaredQuantity = 1, CurrentQuantity = 3.5m });
            // Overwrites the shared session entries, so earlier tests leave nothing behind.
            Session.ActiveSession["Document"] = doc;
            Session.ActiveSession["Item"] = doc.CurrentItems[0];
            return doc;
        }

        [Fact]
        public void TemplateJoinsTextMemberPathsAndFormats()
        {
            NewDocument();
            // Doubled braces come out as literal braces, and the text after the colon is the
            // format string for the date.
            Assert.Equal("Документ Приход 5 от 05.03.2024 {копия}",
                Session.ActiveSession.ProcessTemplate("Документ {Document.Name} от {Document.CreateDate:dd.MM.yyyy} {{копия}}"));
            // A lone expression keeps its type (ExcelConverter writes numbers and dates as such).
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 0), Session.ActiveSession.ProcessTemplate("{Document.CreateDate}"));
        }

        [Theory]
        [InlineData("{Item.DeclaredQuantity - Item.CurrentQuantity * 2}", 1)]
        [InlineData("{SUM(Document.CurrentItems, \"{Item.CurrentQuantity}\")}", 5.5)]
        [InlineData("{IF(Item.CurrentQuantity >= 2, Item.ProductId + '!', 'мало')}", "P1!")]
        public void ExpressionOverDocumentFields(string template, object expected)
        {
            NewDocument();
            object result = Session.ActiveSession.ProcessTemplate(template);
            // Attribute data cannot hold decimals, so numeric expectations are converted to
            // decimal before comparing with the result.
            Assert.Equal(expected is string ? expected : Convert.ToDecimal(expected), result);
        }

        [Fact]
        public void MissingMemberIsEmptyOnlyWhereTheTypeSaysToIgnoreIt()
        {
            Session.ActiveSession["Obj"] = new Lenient();
            Assert.Equal("[]", Session.ActiveSession.ProcessTemplate("[{Obj.Missing}]"));
            Session.ActiveSession["Obj"] = new Strict();
            // Without the attribute, the missing member puts the error text in place of the
            // expression, while the rest of the template is kept.
            Assert.Equal("[Ошибка обработки шаблона]", Session.ActiveSession.ProcessTemplate("[{Obj.Missing}]"));
            Assert.Equal("[a]", Session.ActiveSession.ProcessTemplate("[{Obj.Name}]"));
        }

        [Fact]
        public void FindTemplateValueGivesTheCollectionsAndFieldsExportsIterate()
        {
            Document doc = NewDocument();
            Assert.Same(doc.CurrentItems, Session.ActiveSession.FindTemplateValue("{Document.CurrentItems}"));
            // With true a bare path is evaluated. Without it, text lacking braces comes back as
            // given, and an unclosed brace gives null.
            Assert.Equal("P1", Session.ActiveSession.FindTemplateValue("Item.ProductId", true));
            Assert.Equal("Item.ProductId", Session.ActiveSession.FindTemplateValue("Item.ProductId"));
            Assert.Null(Session.ActiveSession.FindTemplateValue("{Document.Name"));
        }

        [Fact]
        public void SetTemplateValueWritesTheItemFieldAnImportReads()
        {
            Document doc = NewDocument();
            Session.ActiveSession.SetTemplateValue("{Item.ProductId}", "P9");
            // The double 4.0 is stored into the decimal field as 4.
            Session.ActiveSession.SetTemplateValue("{Item.CurrentQuantity}", 4.0);
            Assert.Equal("P9", doc.CurrentItems[0].ProductId);
            Assert.Equal(4m, doc.CurrentItems[0].CurrentQuantity);
        }
    }
}
