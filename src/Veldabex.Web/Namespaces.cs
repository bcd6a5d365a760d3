// Namespaces the files import (using) that hold no type the build needs yet.
namespace Veldabex.Web.ResourceGetter { }
namespace Veldabex.Web.UI.ViewModels { }
namespace Veldabex.Web.UI.ViewModel.Columns { }
