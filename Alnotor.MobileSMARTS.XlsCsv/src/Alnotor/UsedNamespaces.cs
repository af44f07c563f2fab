// The exchange files name these namespaces in using directives; no type of this program lives
// in them, so they are declared here empty for those directives to resolve.
namespace Alnotor.Exchange { }
namespace Alnotor.WM.Exchange { }
namespace Alnotor.MobileSMARTS.Templates { }
namespace Alnotor.Warehouse.Data { }
namespace Alnotor.Warehouse.TaskExchange { }
