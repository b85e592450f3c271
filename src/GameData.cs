/// <summary>
/// Holds state shared across scenes as static fields. These cover the mode flags and start point
/// that decide how the game scene loads its chart and where it returns afterwards, the player
/// session, and the selected chart and difficulty. They also hold the result counts the game scene
/// writes before leaving. Clear resets the session, chart and results but leaves the mode flags,
/// start measure and BGM start time as they are.
/// </summary>
public static class GameData
{

    public const string SERVER_ADDRESS = "https://charts.example";

    public static bool debugMode = false;

    public static bool editMode = false;

    public static bool testPlay = false;

    public static int startMeasure = 0;

    public static float bgmStartTime = 0f;

    public static bool onlineMode = false;

    public static string player_name = "";

    public static string token = "";

    public static bool playerChartMode = false;

    public static bool restricted_ChartEditor = false;

    public static Chart chart = new Chart();

    public static string difficulty = "";

    public static int score = 0;

    public static int combo = 0;

    public static int perfectCount = 0;

    public static int greatCount = 0;

    public static int goodCount = 0;

    public static int missCount = 0;

    public static int badCount = 0;

    public static int fastCount = 0;

    public static int lateCount = 0;

    public static void Clear()
    {
        onlineMode = false;
        player_name = "";
        token = "";
        playerChartMode = false;
        chart = new Chart();
        difficulty = "";
        score = 0;
        combo = 0;
        perfectCount = 0;
        greatCount = 0;
        goodCount = 0;
        missCount = 0;
        badCount = 0;
        fastCount = 0;
        lateCount = 0;
    }

}
