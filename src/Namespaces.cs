// Namespaces that the module's files import (or alias) but that hold none of its types.
namespace Dranetia.Phoenix.UI.Tucson.Core.Processes { }
namespace Dranetia.Phoenix.UI.Tucson.Core.Constants.Processes { }
namespace Dranetia.Phoenix.UI.Tucson.Core.Messages.VxDMessages { }
namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive.IptzExtensions { }
namespace Dranetia.Phoenix.UI.Tucson.Transport.Messages { }
namespace Dranetia.Phoenix.UI.Tucson.SourceManagers { }
