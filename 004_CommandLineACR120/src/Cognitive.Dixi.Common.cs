// named by CardDataModel.cs; nothing of it is used
namespace Cognitive.Dixi.Common
{
}
