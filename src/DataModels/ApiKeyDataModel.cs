/*
 * Describes an API client: an optional client id, secret and redirect URL, a token lifetime, a
 * permissions string, a public-access flag and the access tokens issued under it. Clone gives the
 * copy a list of its own by cloning each token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModels
{
    public class ApiKeyDataModel : BaseDataModel
    {
        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }

        /// <summary>
        /// Only this property and AccessPermissions get explicit camelCase JSON names here. The
        /// other properties of this class are serialized under the serializer's naming policy.
        /// </summary>
        [JsonPropertyName("clientRedirectUrl")]
        public string? ClientRedirectUrl { get; set; }

        public int TokenLifeTime { get; set; }

        [JsonPropertyName("accessPermissions")]
        public string AccessPermissions { get; set; }

        public bool IsPublicAccess { get; set; }

        /// <summary>
        /// The list starts empty, so Clone's Select has a list to work on for a freshly created
        /// key.
        /// </summary>
        public List<AccessTokenDataModel> AccessTokens { get; set; } = new List<AccessTokenDataModel>();

        public override ApiKeyDataModel Clone()
        {
            return new ApiKeyDataModel
            {
                Id = this.Id,
                Name = this.Name,
                AccessPermissions = this.AccessPermissions,
                IsPublicAccess = this.IsPublicAccess,
                ClientId = this.ClientId,
                ClientSecret = this.ClientSecret,
                ClientRedirectUrl = this.ClientRedirectUrl,
                TokenLifeTime = this.TokenLifeTime,
                AccessTokens = this.AccessTokens.Select(a => a.Clone()).ToList(),
            };
        }
    }
}
