// DynamicJson (Codeplex.Data) の代替 (stubs/)。NuGet にないので、WebApiBase が呼ぶ Serialize だけを
// NuGet の Newtonsoft.Json に任せる。
using Newtonsoft.Json;

namespace Codeplex.Data
{
    public class DynamicJson
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
