/*
 * Holds an access token with the Guid of the API key it belongs to and the time it is valid until.
 * Clone builds a new instance that carries all five values, including the Id and Name from the
 * base class.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class AccessTokenDataModel : BaseDataModel 
    {
        public string AccessToken { get; set; }

        public Guid ApiKeyId { get; set; }

        public DateTime ValidUntil { get; set; }

        public override AccessTokenDataModel Clone()
        {
            return new AccessTokenDataModel
            {
                Id = this.Id,
                Name = this.Name,
                AccessToken = this.AccessToken,
                ApiKeyId = this.ApiKeyId,
                ValidUntil = this.ValidUntil,
            };
        }
    }
}
