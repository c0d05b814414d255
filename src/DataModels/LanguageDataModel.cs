/*
 * A language with its culture string, serialized as "culture", and the Guid of the language to
 * fall back to. Clone copies all four values into a new instance.
 */
using System;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModels
{
    public class LanguageDataModel : BaseDataModel
    {
        [JsonPropertyName("culture")]
        public string Culture { get; set; }

        public Guid FallbackLanguageId { get; set; }

        public override LanguageDataModel Clone()
        {
            return new LanguageDataModel
            {
                Id = this.Id,
                Name = this.Name,
                Culture = this.Culture,
                FallbackLanguageId = this.FallbackLanguageId,
            };
        }
    }
}
