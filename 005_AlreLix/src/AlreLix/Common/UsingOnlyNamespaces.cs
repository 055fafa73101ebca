// Namespaces that files of the first commit name only in a `using` line and that no built file declares.
// MKII.Model and Paliz.Sdk.Tiam leave this list when their SDK stand-ins join the build.

namespace MKII.Interface { }
namespace MKII.Model { }
namespace AlreLix.Model { }
namespace AlreLix.Services.Pos.NewMellat { }
namespace Message { }
namespace MM_POS_Classlib2_2 { }
