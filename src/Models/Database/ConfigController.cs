using System.Globalization;
using SQLite;

namespace Evvilio.Models.Database;

/// <summary>The app's settings: one row.</summary>
public class ConfigDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string Language { get; set; }

    // First-run and already-shown flags.
    public bool FirstTimeConfigured { get; set; }
    public bool FirstTimeConfiguredVersionControl { get; set; }
    public bool FirstTimeConfiguredSafetyCar { get; set; }
    public bool FirstTimeOnline { get; set; }
    public bool AlreadyPlayedTraining { get; set; }
    public bool AlreadyPlayedWithPhantom { get; set; }
    public bool AlreadyPlayedWithPhantomSafety { get; set; }
    public bool AlreadyPlayedAnalogic { get; set; }
    public bool AlreadyShowNewVersion { get; set; }
    public bool IsAnalogic { get; set; }
    public bool UpdatedToNewSyncSystem { get; set; }

    // Music and voice; volumes and speech on a 0-10 scale.
    public bool BackgroundMusic { get; set; }
    public string SelectedMusic { get; set; }
    public float MusicVolume { get; set; }
    public float SpeechSpeed { get; set; }
    public float SpeechRate { get; set; }
    public float SpeechVolume { get; set; }
    public bool SoundVueltaRapida { get; set; }
    public bool SoundUltimaVuelta { get; set; }
    public bool SoundBox { get; set; }
    public bool SoundVSC { get; set; }
    public bool SoundCambioLider { get; set; }
    public bool SoundPenalizacion { get; set; }
    public bool SoundGanador { get; set; }
    public bool SoundEspeciales { get; set; }
    public bool SoundTiempo { get; set; }

    // Race rules; times in seconds.
    public int VSC { get; set; }
    public int VSCSpeed { get; set; }
    public int TyreChangeSeconds { get; set; }
    public double LapMinimalTime { get; set; }
    public int BoxMinimalTime { get; set; }
    public int BoxPenalizationLaps { get; set; }
    public int BoxPenalizationTime { get; set; }
    public int FinalizeSelectionMode { get; set; }
    public int FuelEmptyMode { get; set; }
    public int TyreEmptyMode { get; set; }
    public int WrongTyreSpeed { get; set; }
    public int WeatherChangeSpeed { get; set; }

    // Simulation: laps a full tank or a tyre lasts, speed and brake penalties in percent.
    public bool Simulation { get; set; }
    public int SimulationSpeedReference { get; set; }
    public int SimulationFuelConsumption { get; set; }
    public int SimulationTyreExtraSoftConsumption { get; set; }
    public int SimulationTyreSoftConsumption { get; set; }
    public int SimulationTyreIntermediateConsumption { get; set; }
    public int SimulationTyreHardConsumption { get; set; }
    public int SimulationTyreRainConsumption { get; set; }
    public int FuelTankLaps { get; set; }
    public int PenaltyFuelSizeTank { get; set; }
    public int PenaltyTyreExtraSoftConsumption { get; set; }
    public int PenaltyTyreSoftConsumption { get; set; }
    public int PenaltyTyreIntermediateConsumption { get; set; }
    public int PenaltyTyreHardConsumption { get; set; }
    public int PenaltyTyreRainConsumption { get; set; }

    // Race screen.
    public bool DriverRaceScreen { get; set; }
    public bool DriverRaceColor { get; set; }
    public bool DriverImage { get; set; }
    public int RaceScreenSize { get; set; }
    public bool PhantomAuto { get; set; }
    public int WebSocketPort { get; set; }
}

public class ConfigController : BaseController
{
    /// <summary>
    /// The settings row. Before the first SetDefaultConfig there is none, and an unsaved row with
    /// every first-run flag false is returned, which makes the app write the defaults.
    /// </summary>
    public async Task<ConfigDB> Get()
        => await (await Table<ConfigDB>().ConfigureAwait(false)).FirstOrDefaultAsync().ConfigureAwait(false) ?? new ConfigDB();

    public Task<int> Insert(ConfigDB item) => Add(item, item.ID != 0);
    public Task<int> Update(ConfigDB item) => Save(item);
    public Task<int> DeleteAll() => Clear<ConfigDB>();

    /// <summary>
    /// Writes the settings of a new install over the stored row, or as a new row when there is
    /// none. The first-run flags stay false, so the introduction and the tours still show; the
    /// version flag is set, so the app does not write the defaults again on the next start.
    /// </summary>
    public async Task SetDefaultConfig()
    {
        var stored = await (await Table<ConfigDB>().ConfigureAwait(false)).FirstOrDefaultAsync().ConfigureAwait(false);
        var config = new ConfigDB
        {
            ID = stored?.ID ?? 0,
            // The device's language where the app has it (Spanish), else English.
            Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en",
            FirstTimeConfiguredVersionControl = true,
            BackgroundMusic = false,
            SelectedMusic = "",
            MusicVolume = 7,
            // The voice's pitch is 0.9 + SpeechSpeed / 10: 1 gives the normal pitch.
            SpeechSpeed = 1,
            SpeechRate = 1,
            SpeechVolume = 7,
            SoundVueltaRapida = true,
            SoundUltimaVuelta = true,
            SoundBox = true,
            SoundVSC = true,
            SoundCambioLider = true,
            SoundPenalizacion = true,
            SoundGanador = true,
            SoundEspeciales = true,
            SoundTiempo = true,
            VSC = 0,
            VSCSpeed = 50,
            // The race takes 0 as 6 seconds.
            TyreChangeSeconds = 6,
            LapMinimalTime = 3,
            BoxMinimalTime = 3,
            BoxPenalizationLaps = 3,
            BoxPenalizationTime = 5,
            FinalizeSelectionMode = 0,
            FuelEmptyMode = 0,
            TyreEmptyMode = 0,
            WrongTyreSpeed = 50,
            WeatherChangeSpeed = 60,
            Simulation = false,
            SimulationSpeedReference = 3,
            SimulationFuelConsumption = 40,
            SimulationTyreExtraSoftConsumption = 10,
            SimulationTyreSoftConsumption = 15,
            SimulationTyreIntermediateConsumption = 20,
            SimulationTyreHardConsumption = 25,
            SimulationTyreRainConsumption = 20,
            FuelTankLaps = 40,
            PenaltyFuelSizeTank = 80,
            PenaltyTyreExtraSoftConsumption = 0,
            PenaltyTyreSoftConsumption = 5,
            PenaltyTyreIntermediateConsumption = 10,
            PenaltyTyreHardConsumption = 15,
            PenaltyTyreRainConsumption = 10,
            DriverRaceScreen = true,
            DriverRaceColor = true,
            DriverImage = true,
            RaceScreenSize = 0,
            PhantomAuto = false,
            WebSocketPort = 8080
        };
        if (stored == null)
            await Add(config, false).ConfigureAwait(false);
        else
            await Save(config).ConfigureAwait(false);
    }
}
