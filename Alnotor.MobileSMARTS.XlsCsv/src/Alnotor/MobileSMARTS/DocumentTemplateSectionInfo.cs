using System.Collections.Generic;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Секция шаблона документа: имя секции и ее поля (колонки) по порядку.
    /// </summary>
    public class DocumentTemplateSectionInfo
    {
        public DocumentTemplateSectionInfo(string name)
        {
            Name = name;
            OriginalNameValue = name;
            Items = new List<DocumentTemplateItemInfo>();
        }

        /// <summary>
        /// Имя секции: Document, DeclaredItems, CurrentItems, CombinedItems или имя таблицы документа.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Имя секции, как оно записано в шаблоне (например, "{Document.DeclaredItems}").
        /// </summary>
        public string OriginalNameValue { get; set; }

        /// <summary>
        /// Поля секции по порядку колонок.
        /// </summary>
        public List<DocumentTemplateItemInfo> Items { get; private set; }
    }
}
