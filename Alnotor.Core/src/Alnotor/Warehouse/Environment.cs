using System;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Конфигурация базы: типы документов, таблицы, склады, настройки справочника номенклатуры.
    /// Статические члены — данные конфигурации, загруженной в клиенте (пользователи, операции,
    /// обработчики запуска и выхода); их заполняет приложение, загрузившее конфигурацию.
    /// </summary>
    public class Environment
    {
        private readonly DocumentTypeCollection documentTypes = new DocumentTypeCollection();
        private readonly DocumentTableInfoCollection tables = new DocumentTableInfoCollection();
        private readonly WarehouseCollection warehouses = new WarehouseCollection();

        private static UserCollection users = new UserCollection();
        private static OperationCollection operations = new OperationCollection();

        public Environment()
        {
            Id = "";
            ProductSchema = new ProductSchema { DeviceSide = true };
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public string OwnerUserName { get; set; }
        public DateTime LastUpdate { get; set; }
        public ProductSchema ProductSchema { get; set; }

        public DocumentTypeCollection DocumentTypes
        {
            get { return documentTypes; }
        }

        /// <summary>
        /// Таблицы (справочники), загружаемые из файлов обмена.
        /// </summary>
        public DocumentTableInfoCollection Tables
        {
            get { return tables; }
        }

        public WarehouseCollection Warehouses
        {
            get { return warehouses; }
        }

        /// <summary>
        /// Операции конфигурации с их действиями (клиент загружает их в Operations); null, если их нет.
        /// </summary>
        public OperationCollection OperationList { get; set; }

        /// <summary>
        /// Имена операций, выполняемых при запуске и при выходе клиента (OnStartHandler, OnExitHandler).
        /// </summary>
        public string OnStartHandlerName { get; set; }
        public string OnExitHandlerName { get; set; }

        /// <summary>
        /// Пользователи загруженной конфигурации.
        /// </summary>
        public static UserCollection Users
        {
            get { return users; }
            set { users = value ?? new UserCollection(); }
        }

        /// <summary>
        /// Операции загруженной конфигурации.
        /// </summary>
        public static OperationCollection Operations
        {
            get { return operations; }
            set { operations = value ?? new OperationCollection(); }
        }

        /// <summary>
        /// Операция, выполняемая при запуске клиента; null, если её нет.
        /// </summary>
        public static Operation OnStartHandler { get; set; }

        /// <summary>
        /// Операция, выполняемая при выходе из клиента; null, если её нет.
        /// </summary>
        public static Operation OnExitHandler { get; set; }

        /// <summary>
        /// Версия среды исполнения .NET, в которой работает клиент.
        /// </summary>
        public static Version Version
        {
            get { return System.Environment.Version; }
        }
    }
}
