/*
 * Maps a node's flags to a TypeEnum value. IsMedia is checked first, so a node with both IsMedia
 * and IsDataSet set yields Media, and one with neither yields Content.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Extensions
{
    public static class NodeTypeExtensions
    {
        public static TypeEnum GetNodeType(this NodeDataModel node)
        {
            if (node.IsMedia)
            {
                return TypeEnum.Media;
            }

            if (node.IsDataSet)
            {
                return TypeEnum.DataSet;
            }
            return TypeEnum.Content;
        }
    }
}
