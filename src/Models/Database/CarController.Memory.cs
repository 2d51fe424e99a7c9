using Evvilio.Services;

namespace Evvilio.Models.Database;

public partial class CarController
{
    /// <summary>One entry per slot of the control unit's memory, named after the stored car and controller.</summary>
    public async Task<List<Memory>> GetSyncListForMemoryPage()
    {
        var cars = await GetList().ConfigureAwait(false);
        var mandos = await new MandoController().GetList().ConfigureAwait(false);
        return BluetoothManager.syncTable.Select(s => new Memory
        {
            ID = s.SyncID,
            CarID = s.CarID,
            ControllerID = s.ControllerID,
            Nombre = cars.FirstOrDefault(c => c.Sync == s.CarID)?.Nombre,
            MandoNum = mandos.FirstOrDefault(m => m.GUID == s.ControllerID)?.Number ?? 0
        }).ToList();
    }
}
