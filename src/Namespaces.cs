/*
 * Namespaces of SimpleCore that files import but take no type from yet. A C# namespace exists only
 * through a type in it, so each holds one empty internal class.
 */
namespace SimpleCore.Scenes { internal class NamespaceHolder { } }
namespace SimpleCore.Protocol { internal class NamespaceHolder { } }
namespace SimpleCore.Library.Bindings { internal class NamespaceHolder { } }
namespace SimpleCore.Driving { internal class NamespaceHolder { } }
namespace SimpleCore.Diag { internal class NamespaceHolder { } }
namespace SimpleCore.CoreLocal { internal class NamespaceHolder { } }
namespace SimpleCore.Control { internal class NamespaceHolder { } }
namespace SimpleCore.API { internal class NamespaceHolder { } }
