using System;
using System.Collections.ObjectModel;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Шаблон документа: именованный набор секций (#Document, #DeclaredItems, таблицы ...).
    /// </summary>
    public class DocumentTemplateInfo
    {
        public DocumentTemplateInfo(string name)
        {
            Name = name;
            Sections = new DocumentTemplateSectionInfoCollection();
        }

        /// <summary>
        /// Имя шаблона (имя файла шаблона без расширения или имя типа документа).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Секции шаблона в порядке их следования.
        /// </summary>
        public DocumentTemplateSectionInfoCollection Sections { get; private set; }
    }

    /// <summary>
    /// Секции шаблона. Обращение по номеру вне коллекции или по неизвестному имени дает null.
    /// </summary>
    public class DocumentTemplateSectionInfoCollection : Collection<DocumentTemplateSectionInfo>
    {
        public new DocumentTemplateSectionInfo this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                    return null;
                return base[index];
            }
        }

        /// <summary>
        /// Секция по имени (без учета регистра).
        /// </summary>
        public DocumentTemplateSectionInfo this[string name]
        {
            get
            {
                foreach (DocumentTemplateSectionInfo section in this)
                {
                    if (string.Compare(section.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                        return section;
                }
                return null;
            }
        }
    }
}
