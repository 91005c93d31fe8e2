using System.Threading.Tasks;

namespace BriviMex.App
{
    public interface ISecretClipboard
    {
        Task SetAsync(string str);
        /// <summary>Null means non text content: the caller must not clear user data.</summary>
        Task<string?> GetAsync();
        Task ClearAsync();
        /// <summary>
        /// Null chars are sent as an empty string.
        /// </summary>
        Task SetAsync(char[] chars) => SetAsync(chars != null ? new string(chars) : string.Empty);
        async Task<byte[]?> GetHashAsync() => SecretHash.Of(await GetAsync());
    }
}
