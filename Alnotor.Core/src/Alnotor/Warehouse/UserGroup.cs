using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Группа пользователей.
    /// </summary>
    public class UserGroup
    {
        private readonly List<string> documentTypeNames = new List<string>();
        private DocumentTypeCollection documentTypes;

        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Имя операции, выполняемой при входе пользователя группы.
        /// </summary>
        public string OnStartHandlerName { get; set; }

        /// <summary>
        /// Типы документов, доступные группе; пустой список — все типы конфигурации.
        /// </summary>
        public List<string> DocumentTypeNames
        {
            get { return documentTypeNames; }
        }

        /// <summary>
        /// Типы документов группы из конфигурации, с которой группа загружена
        /// (StorageConnector.GetUserGroups); при hideDemo без демонстрационных.
        /// </summary>
        public DocumentTypeCollection GetDocumentTypes(bool hideDemo)
        {
            var result = new DocumentTypeCollection();
            if (documentTypes == null)
                return result;
            foreach (DocumentType type in documentTypes)
            {
                if (hideDemo && type.IsDemo)
                    continue;
                if (documentTypeNames.Count > 0 && !documentTypeNames.Exists(n => string.Compare(n, type.Name, true) == 0))
                    continue;
                result.Add(type);
            }
            return result;
        }

        internal void SetDocumentTypes(DocumentTypeCollection environmentTypes)
        {
            documentTypes = environmentTypes;
        }
    }
}
