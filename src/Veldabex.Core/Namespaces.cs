// Namespaces the files import (using) that hold no type the build needs yet.
namespace Veldabex.Core.Helpers { }
namespace Veldabex.BizObjects.BOTasks { }
namespace Veldabex.BizObjects.Commerce.DataLayers { }
namespace Veldabex.BizObjects.Lms { }
namespace Veldabex.BizObjects.Ssp.ContentElements { }
namespace Veldabex.BizObjects.Webinar { }
namespace Veldabex.DataAccess.Migration { }
namespace Veldabex.Utilities { }
namespace Veldabex.BizObjects.Common { }
namespace Veldabex.Core.DAL { }
namespace Veldabex.Core.Extensions { }
namespace Veldabex.BizObjects.Mail.ContextData { }
namespace Veldabex.BizObjects.Constants { }
