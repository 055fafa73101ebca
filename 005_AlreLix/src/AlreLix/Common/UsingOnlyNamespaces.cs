// Namespaces that files of the first commit name only in a `using` line and that no built file declares.

namespace MKII.Interface { }
namespace AlreLix.Model { }
namespace AlreLix.Services.Pos.NewMellat { }
namespace Message { }
namespace MM_POS_Classlib2_2 { }
