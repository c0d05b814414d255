/*
 * Holds a binary payload with its type, URL and file extension, plus public and AI-generated
 * flags. Clone copies each value into a new instance, but Data is an array and is assigned by
 * reference. Both instances therefore share the same bytes, and a change to the array's contents
 * shows in both.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class BlobDataModel : BaseDataModel
    {
        public byte[] Data { get; set; }
        public string Type { get; set; }

        public string Url { get; set; }
        public string FileExtension { get; set; }

        public bool IsPublic { get; set; }

        public bool IsAiGenerated { get; set; }

        public override BlobDataModel Clone()
        {
            return new BlobDataModel
            {
                Id = this.Id,
                Name = this.Name,
                Data = this.Data,
                Type = this.Type,
                Url = this.Url,
                FileExtension = this.FileExtension,
                IsPublic = this.IsPublic,
                IsAiGenerated = this.IsAiGenerated,
            };
        }
    }
}
