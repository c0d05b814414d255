/*
 * Lists the three item kinds, and OR and AND as the two ways of chaining.
 */
namespace RallaTro.IO.Data.Enums;

public enum TypeEnum
{
    Content,
    Media,
    DataSet
}

public enum ChainingEnum
{
    OR,
    AND
}
