/*
 * ISecretClipboard over Avalonia's IClipboard: each member passes straight to the text clipboard,
 * with none of the extra formats that keep a copy out of history or monitors; GetHashAsync hashes
 * the read text with SecretHash.
 */
using System.Threading.Tasks;
using Avalonia.Input.Platform;

namespace BriviMex.App
{
    public sealed class PlainSecretClipboard : ISecretClipboard
    {
        private readonly IClipboard m_cb;
        public PlainSecretClipboard(IClipboard cb) => m_cb = cb ?? throw new System.ArgumentNullException(nameof(cb));

        public Task SetAsync(string str) => m_cb.SetTextAsync(str);
        public Task<string?> GetAsync() => m_cb.TryGetTextAsync();
        public Task ClearAsync() => m_cb.ClearAsync();

        public Task SetAsync(char[] chars) => m_cb.SetTextAsync(chars != null ? new string(chars) : string.Empty);
        public async Task<byte[]?> GetHashAsync() => SecretHash.Of(await m_cb.TryGetTextAsync());
    }
}
