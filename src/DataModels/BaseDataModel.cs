/*
 * Gives every model a Guid Id and a Name, both with lowercase JSON names. Id holds a new random
 * Guid from construction until a caller or deserializer sets it.
 */
using System;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModels
{
    public class BaseDataModel
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("name")] 
        public string Name { get; set; }





        public virtual object Clone() 
        {
            throw new NotImplementedException();
        }
    }
}
