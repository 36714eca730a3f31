// Stand-in for the maker's LanvoTec.Services.DigitalPlaformClient library: the typed HTTP client
// of the link client service (stubs/LinkClient serves its routes).
using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient.Dto;

namespace LanvoTec.Services.DigitalPlaformClient.Dto
{
    public record EncryptedMessageDto(string EncryptedMessage);

    public record DecryptedMessageDto(string Message);

    public record ServerUrlDto(string Url);

    public record TokenDto(string Token);
}

namespace LanvoTec.Services.DigitalPlaformClient
{
    public interface ILanvoTecClientService
    {
        Task<Uri> GetServerUrl();
        /// <summary>The link token; the service keeps it until forceRefresh asks for a new one.</summary>
        Task<string> GetToken(bool forceRefresh);
        /// <summary>The configuration the link client holds for a client name.</summary>
        Task<T> GetConfigs<T>(string clientName);
        Task<DecryptedMessageDto> DecryptMessage(EncryptedMessageDto message, CancellationToken cancellationToken);
    }

    public class LanvoTecClientService(HttpClient httpClient) : ILanvoTecClientService
    {
        public async Task<Uri> GetServerUrl()
        {
            var dto = await httpClient.GetFromJsonAsync<ServerUrlDto>("api/serverurl");
            return new Uri(dto!.Url);
        }

        public async Task<string> GetToken(bool forceRefresh)
        {
            var dto = await httpClient.GetFromJsonAsync<TokenDto>($"api/token?forceRefresh={forceRefresh}");
            return dto!.Token;
        }

        public async Task<T> GetConfigs<T>(string clientName)
        {
            return (await httpClient.GetFromJsonAsync<T>($"api/configs/{Uri.EscapeDataString(clientName)}"))!;
        }

        public async Task<DecryptedMessageDto> DecryptMessage(EncryptedMessageDto message, CancellationToken cancellationToken)
        {
            var response = await httpClient.PostAsJsonAsync("api/decrypt", message, cancellationToken);
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<DecryptedMessageDto>(cancellationToken))!;
        }
    }
}
