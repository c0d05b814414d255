/*
 * One named setting that holds a string value and a flag marking it public.
 */
namespace RallaTro.IO.Data.DataModels
{
    public class SettingsDataModel : BaseDataModel
    {
        public string Value { get; set; }

        public bool IsPublic { get; set; }

        public override SettingsDataModel Clone()
        {
            return this;
        }
    }
}
