/*
 * Holds one song's metadata as parsed from a .chart file, plus the jacket and audio paths derived
 * for it. The chosen instance travels to later scenes through GameData.chart.
 */
using UnityEngine;

public class Chart
{
    public string songID { get; set; } = "";
    public string songTitle { get; set; } = "";
    public string composer { get; set; } = "";
    public string chartEditor { get; set; } = "";
    public string illustrator { get; set; } = "";

    public string jacketPath { get; set; } = "";
    public string wav { get; set; } = "";
    public string unlock { get; set; } = "";

    //難易度ごとのレベル
    public int[] level { get; set; } = new int[3];

    public float bpm { get; set; }
    public float offset { get; set; }
    public int beat { get; set; }

    public string chartFile { get; set; } = "";

    /// <summary>
    /// Stored as a fraction because the selection screen divides the file's SONGVOL value by 100,
    /// so SONGVOL:80 becomes 0.8.
    /// </summary>
    public float songVol { get; set; } = 1.0f;

    public int plays { get; set; }

    public string added_date {  get; set; } = "";

    public string chartURL { get; set; } = "";

    public string wavURL { get; set; } = "";
}
