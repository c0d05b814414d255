/*
 * Pairs a name with a string held in JsCall.
 */
namespace RallaTro.IO.Data.DataModels
{
    public class NodeOption
    {
        public string Name { get; set; }

        public string JsCall { get; set; }
    }
}
