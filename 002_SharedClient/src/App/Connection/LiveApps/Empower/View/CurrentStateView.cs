using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The state the UI shows, read from the status provider when it is sent.
/// </summary>
public class CurrentStateView
{
    /// <summary>
    /// Options for the parts of the state that are other objects: camelCase names, cycles and
    /// callbacks (delegates) left out.
    /// </summary>
    private static readonly JsonSerializerOptions PartOptions = new(JsonSerializerDefaults.Web)
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new DelegateAsNullConverter() },
    };

    [JsonPropertyName("clientType")]
    public string? ClientType { get; init; }

    [JsonPropertyName("connectionStatus")]
    public string? ConnectionStatus { get; init; }

    [JsonPropertyName("suspended")]
    public bool Suspended { get; init; }

    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; init; }

    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; init; }

    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; init; }

    [JsonPropertyName("noIntroMessage")]
    public bool NoIntroMessage { get; init; }

    [JsonPropertyName("shouldAutoLogin")]
    public bool ShouldAutoLogin { get; init; }

    [JsonPropertyName("profileSelectionOngoing")]
    public bool ProfileSelectionOngoing { get; init; }

    [JsonPropertyName("hasPendingVersionUpdate")]
    public bool HasPendingVersionUpdate { get; init; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; init; }

    [JsonPropertyName("currentCollective")]
    public string? CurrentCollective { get; init; }

    [JsonPropertyName("profiles")]
    public List<ProfileView> Profiles { get; init; } = [];

    [JsonPropertyName("updateClient")]
    public JsonElement? UpdateClient { get; init; }

    [JsonPropertyName("lastProfileSwitch")]
    public JsonElement? LastProfileSwitch { get; init; }

    /// <summary>
    /// The actions waiting for the user, each with all the fields of its own type.
    /// </summary>
    [JsonPropertyName("pendingActions")]
    public List<JsonElement> PendingActions { get; init; } = [];

    [JsonPropertyName("sessionDetails")]
    public JsonElement? SessionDetails { get; init; }

    [JsonPropertyName("clientSettings")]
    public JsonElement? ClientSettings { get; init; }

    [JsonPropertyName("appShortcuts")]
    public JsonElement? AppShortcuts { get; init; }

    /// <summary>
    /// A part that cannot be read now (as a session member without a session) is sent empty
    /// rather than holding back the rest.
    /// </summary>
    public static CurrentStateView From(StatusProvider statusProvider)
    {
        var appSettings = statusProvider.AppSettings;
        return new CurrentStateView
        {
            ClientType = appSettings.ClientType.ToString(),
            ConnectionStatus = Read(() => statusProvider.ConnectionStatus.ToString(), null),
            Suspended = Read(() => statusProvider.Suspended, false),
            AutoStart = appSettings.AutoStart,
            AutoSaml = appSettings.AutoSaml,
            PinCaching = appSettings.PinCaching,
            NoIntroMessage = appSettings.NoIntroMessage,
            ShouldAutoLogin = statusProvider.ShouldAutoLogin,
            ProfileSelectionOngoing = Read(() => statusProvider.ProfileSelectionOngoing, false),
            HasPendingVersionUpdate = Read(() => statusProvider.HasPendingVersionUpdate, false),
            HelpUrl = Read(() => statusProvider.HelpUrl, null),
            CurrentCollective = Read(() => statusProvider.CurrentCollective, null),
            Profiles = Read(() => statusProvider.SetupLogic.ListProfiles()
                .Select(profile => new ProfileView { Id = profile.ExtractedId, Name = profile.Name })
                .ToList(), []),
            UpdateClient = ToPart(appSettings.UpdateClientData),
            LastProfileSwitch = ToPart(appSettings.LastProfileSwitch),
            PendingActions = Read(() => statusProvider.GetPendingConsumerActions()
                .Select(action => ToPart(action))
                .Where(part => part != null)
                .Select(part => part!.Value)
                .ToList(), []),
            SessionDetails = Read(() => ToPart(statusProvider.SessionDetailsHandler.SessionDetails), null),
            ClientSettings = Read(() => ToPart(statusProvider.ClientSettings), null),
            AppShortcuts = Read(() => ToPart(statusProvider.AppShortcutStore), null),
        };
    }

    private static T Read<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception e)
        {
            Log.Debug($"Left a part out of the UI state: {e.Message}");
            return fallback;
        }
    }

    /// <summary>
    /// An object as JSON with the fields of its own type; one that cannot be written is left out
    /// of the state rather than stopping it.
    /// </summary>
    public static JsonElement? ToPart(object? value)
    {
        if (value == null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.SerializeToElement(value, value.GetType(), PartOptions);
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or JsonException)
        {
            Log.Debug($"Left {value.GetType().Name} out of the UI state: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Writes a delegate as null, which the serializer would otherwise refuse.
    /// </summary>
    private sealed class DelegateAsNullConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeof(Delegate).IsAssignableFrom(typeToConvert);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return (JsonConverter)Activator.CreateInstance(typeof(NullConverter<>).MakeGenericType(typeToConvert))!;
        }

        private sealed class NullConverter<T> : JsonConverter<T>
        {
            public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                reader.Skip();
                return default;
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                writer.WriteNullValue();
            }
        }
    }
}
