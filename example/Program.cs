using ControlRoomFix;

namespace Example;

/// <summary>
/// Plays the host: BepInEx's part, then the game's part on the city file named on the command line.
/// The working directory is the game folder, so the plug-in's config is
/// BepInEx/config/alnotra.sod.controlroomfix.cfg under it.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // BepInEx creates the plug-in and calls Load.
        new Plugin().Load();

        // The game starts on the city file, then generates and loads the city and starts the game.
        CityFile.Load(args[0]);
        CityConstructor.Instance.GenerateNewCity();
        InteriorCreator.Instance.StartLoading();
        CitizenCreator.Instance.StartLoading();
        CityConstructor.Instance.isLoaded = true;
        CityConstructor.Instance.loadingOperationActive = false;
        MurderController.Instance.OnStartGame();
    }
}
