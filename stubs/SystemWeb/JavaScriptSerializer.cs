// Stands in for System.Web.Script.Serialization.JavaScriptSerializer (System.Web.Extensions, .NET Framework only),
// used by the NewSaman PosResult.ToString(): Serialize writes the object's public properties as JSON, through System.Text.Json.
namespace System.Web.Script.Serialization
{
    public class JavaScriptSerializer
    {
        private static readonly System.Text.Json.JsonSerializerOptions Options =
            new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public string Serialize(object obj)
        {
            return System.Text.Json.JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);
        }
    }
}
