/*
 * A Unity component that edits rhythm-game charts with three difficulties, each held as a list of
 * measures whose beat slots contain simultaneous notes. Update reads keys and UI fields each frame
 * while editMode is on, and routes edits to AddNote, ConfirmLong, the LPB methods and the measure
 * navigation. Every move between measures follows one pattern: Clear_Markers hides the old
 * measure, selectedMeasure changes, then ReDraw shows the new one and copies its values into the
 * fields and UI. LoadChartFile parses the text format into measures and creates hidden markers,
 * and MakeChart writes the same format back. Measure start times are recomputed after any BPM,
 * beat or delay change, and the PlayBGM coroutine uses them to follow the audio.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Globalization;

/// <summary>
/// Main script of the chart editor with UI logic and chart management.
/// </summary>
public class ChartMaker : MonoBehaviour
{
    /// <summary>Represents a measure (bar) in the chart.</summary>
    private class Measure{
        /// <summary>Beat count within the measure.</summary>
        public int beat;
        /// <summary>BPM (beats per minute) of the measure.</summary>
        public float bpm;
        /// <summary>Scroll speed within the measure.</summary>
        public float scrollSpeed;
        /// <summary>Time delay within the measure.</summary>
        public float delay;
        /// <summary>Start time of the measure.</summary>
        public float time;
        /// <summary>Notes grouped by beat.</summary>
        public List<List<ChartNote>> simulNotes;
        /// <summary>
        /// Builds one chart-file line: slots joined by ",", notes in a slot joined by "&amp;", type
        /// 0 as "0", types 1 and 2 as "type:lane", and type 3 as "3{longBeat}:lane". For example,
        /// slots [{type 1, gate 0}], [{type 0}] give "1:5,0".
        /// </summary>
        public override string ToString()
        {
            string result = "";
            List<string> line = new List<string>();
            for (int i = 0; i < simulNotes.Count; i++)
            {
                List<string> str = new List<string>();
                foreach (ChartNote note in simulNotes[i])
                {
                    // Lanes are 1-based with the two halves swapped: gate 0 becomes lane 5 and
                    // gate 5 becomes lane 2. LoadChartFile undoes this with convertGate(lane - 1),
                    // so lane 5 maps back to gate 0.
                    int lane = 0;
                    if (note.gate < 4)
                    {
                        lane = note.gate + 4 + 1;
                    }
                    else
                    {
                        lane = note.gate - 4 + 1;
                    }
                    if (note.type == 0)
                    {
                        str.Add("0");
                    }
                    else if (note.type == 1 || note.type == 2)
                    {
                        str.Add(string.Format("{0}:{1}", note.type, lane));
                    }
                    else if (note.type == 3)
                    {
                        // Invariant culture writes longBeat with a "." decimal point, which
                        // matches how the loaders parse it.
                        str.Add(string.Format(CultureInfo.InvariantCulture, "{0}{{{1}}}:{2}", note.type, note.longBeat, lane));
                    }
                }
                line.Add(string.Join("&", str));
                // Reassigned on every pass, so after the last slot it holds all the slots joined.
                result = string.Join(",", line);
            }
            if (result == "")
            {
                result = "0";
            }
            // Any non-empty note puts its type digit 1, 2 or 3 in the string, so a measure with
            // only empty slots collapses to "0". For example, "0,0,0,0" becomes "0" and the slot
            // count is not kept in the file.
            if (!result.Contains("1") && !result.Contains("2") && !result.Contains("3"))
			{
                result = "0";
            }
            return result;
		}
        /// <summary>Initialize an empty measure.</summary>
        public Measure()
        {
            // Starts with one slot holding one empty note. Code elsewhere reads simulNotes[x][0]
            // directly, so every slot needs at least one entry, and the editing and loading paths
            // here keep that true.
            scrollSpeed = 1f;
            simulNotes = new List<List<ChartNote>> {
                new List<ChartNote>{
                new ChartNote{type = 0}
                }
            };
        }
    }
    /// <summary>
    /// One note within a beat slot. Gates 0-3 and 4-7 form two halves, compared as gate / 4, and a
    /// marker's y is 4.78 - 8.33 * gate / 7.
    /// </summary>
    private class ChartNote{
        /// <summary>Note type: 0=empty, 1=normal, 2=flick, 3=long.</summary>
        public int type;
        /// <summary>Target gate(lane) number.</summary>
        public int gate;
        /// <summary>Beat distance for long note.</summary>
        public float longBeat;
        /// <summary>Marker GameObject under the note.</summary>
        public GameObject noteMarker;
        /// <summary>Reference to the NoteMarkerController of the note.</summary>
        public NoteMarkerController noteMarkerController;
    }
    /// <summary>Represents a music sheet.</summary>
    public Chart chart = new Chart();
    /// <summary>List of measures in the chart.</summary>
    private List<List<Measure>> measures = new List<List<Measure>>();
    /// <summary>Current chart difficulty index.</summary>
    private int difficulty;
    /// <summary>Dictionary for difficulty levels.</summary>
    private Dictionary<int, string> strDifficulties = new Dictionary<int, string>
    {
        {0, "EASY"},
        {1, "NORMAL"},
        {2, "HARD"}
    };
    /// <summary>Event system reference.</summary>
    [SerializeField] private EventSystem eventSystem;
    /// <summary>Flag for restricted editing mode.</summary>
    public bool restricted_mode;
    /// <summary>Prefab for line (shared line renderer) in the chart.</summary>
    public GameObject line;
    /// <summary>Marker prefab for a normal note.</summary>
    public GameObject note1;
    /// <summary>Marker prefab for a flick note.</summary>
    public GameObject note2;
    /// <summary>Marker prefab for a long note.</summary>
    public GameObject note3;
    /// <summary>UI panel for setting long note length.</summary>
    public GameObject panelLong;
    /// <summary>Front panel UI overlay during BGM play.</summary>
    public GameObject frontPanel;
    /// <summary>Main UI root for chart editing.</summary>
    public GameObject mainUI;
    /// <summary>Information panel for chart metadata.</summary>
    public GameObject infoPanel;
    /// <summary>Initial panel shown on start.</summary>
    public GameObject initialPanel;
    /// <summary>UI element representing the chart editing area.</summary>
    public GameObject chartArea;
    /// <summary>Advanced setting panel.</summary>
    public GameObject advancedPanel;
    /// <summary>UI dialog panel.</summary>
    public GameObject dialogPanel;
    /// <summary>All instantiated line renderer objects.</summary>
    private List<GameObject> lines = new List<GameObject>();
    /// <summary>Line renderers for long note display.</summary>
    private List<GameObject> longNoteLines = new List<GameObject>();
    /// <summary>Markers currently present.</summary>
    private List<GameObject> presentMarkers = new List<GameObject>();
    /// <summary>All prefab markers instantiated.</summary>
    private List<GameObject> Markers = new List<GameObject>();
    /// <summary>Input field for lines per beat setting.</summary>
    public TMP_InputField ifLPB;
    /// <summary>Input field for long note duration.</summary>
    public TMP_InputField ifLong;
    /// <summary>Input field for BPM value.</summary>
    public TMP_InputField ifBPM;
    /// <summary>Input field for scroll speed value.</summary>
    public TMP_InputField ifSpeed;
    /// <summary>Input field for beats per measure.</summary>
    public TMP_InputField ifBeat;
    /// <summary>Input field for chart difficulty level.</summary>
    public TMP_InputField iflevel;
    /// <summary>Input field for measure delay.</summary>
    public TMP_InputField ifDelay;
    /// <summary>Dropdown for selecting chart difficulty.</summary>
    public TMP_Dropdown dDifficulty;
    /// <summary>Slider to navigate measures.</summary>
    public Scrollbar scrollbar;
    /// <summary>Text displaying current measure number.</summary>
    public TMP_Text tMeasure;
    /// <summary>Text displaying measure code.</summary>
    public TMP_Text tMeasureCode;
    /// <summary>Text displaying beat count.</summary>
    public TMP_Text tBeat;
    /// <summary>Text displaying line count.</summary>
    public TMP_Text tLine;
    /// <summary>Text displaying dialog messages.</summary>
    public TMP_Text tDialog;
    /// <summary>Text displaying notifications.</summary>
    public TMP_Text tInfo;
    /// <summary>Text displaying current BPM.</summary>
    public TMP_Text _tBPM;
    /// <summary>Text displaying current beat count.</summary>
    public TMP_Text _tBeat;
    /// <summary>Text displaying current speed.</summary>
    public TMP_Text _tSpeed;
    /// <summary>Input field for song ID.</summary>
    public TMP_InputField ifID;
    /// <summary>Input field for chart title.</summary>
    public TMP_InputField ifTitle;
    /// <summary>Input field for composer name.</summary>
    public TMP_InputField ifCompose;
    /// <summary>Input field for illustrator name.</summary>
    public TMP_InputField ifIllust;
    /// <summary>Input field for chart editor name.</summary>
    public TMP_InputField ifEdit;
    /// <summary>Input field for BPM in info panel.</summary>
    public TMP_InputField ifBPM_InfoPanel;
    /// <summary>Input field for song volume.</summary>
    public TMP_InputField ifVol;
    /// <summary>Input field for offset value.</summary>
    public TMP_InputField ifOffset;
    /// <summary>Input field for beat in info panel.</summary>
    public TMP_InputField ifBeat_InfoPanel;
    /// <summary>Input field for BGM file path.</summary>
    public TMP_InputField ifWav;
    /// <summary>Input field for chart file path.</summary>
    public TMP_InputField ifChartPath;
    /// <summary>Toggle for BPM edit option.</summary>
    public Toggle toggle_BPM;
    /// <summary>Toggle for speed edit option.</summary>
    public Toggle toggle_speed;
    /// <summary>Toggle for beat edit option.</summary>
    public Toggle toggle_beat;
    /// <summary>Cancel button GameObject.</summary>
    public GameObject bCancel;
    /// <summary>Text showing chart information.</summary>
    public TMP_Text tChart;
    /// <summary>Index of selected chart.</summary>
    private int selectedChart;
    /// <summary>Audio source for BGM.</summary>
    public AudioSource bgm;
    /// <summary>Audio source for sound effects.</summary>
    public AudioSource se;
    /// <summary>Number of lines per beat.</summary>
    public int lpb = 1;
    /// <summary>Current BPM.</summary>
    private float bpm;
    /// <summary>Current scroll speed.</summary>
    private float speed = 1f;
    /// <summary>Current beat count.</summary>
    private int beat;
    /// <summary>Currently selected beat index.</summary>
    private int selectedBeat;
    /// <summary>Index of currently selected measure.</summary>
    public int selectedMeasure;
    /// <summary>Whether the editor is in edit mode.</summary>
    public bool editMode;
    /// <summary>Previous BGM play state (for detecting end).</summary>
    private bool bgmPlay_prev;
    /// <summary>Lane key bindings.</summary>
    private KeyCode[] keys = { KeyCode.D, KeyCode.F, KeyCode.J, KeyCode.K, KeyCode.E, KeyCode.R, KeyCode.U, KeyCode.I };
    /// <summary>
    /// Hides every panel except the initial one. In restricted mode it also picks NORMAL and shows
    /// the first saved player chart.
    /// </summary>
    private void Start()
    {
        //UI initial settings
        mainUI.SetActive(false);
        infoPanel.SetActive(false);
        initialPanel.SetActive(true);
        dialogPanel.SetActive(false);
        advancedPanel.SetActive(false);
        // Publishes the mode in GameData so other scenes can read it.
        GameData.restricted_ChartEditor = restricted_mode;
		if (restricted_mode)
		{
            difficulty = 1;
            dDifficulty.value = 1;
            // Loads the player's save data, which NextChart and CloseInitialPanel later index by
            // selectedChart.
            SaveDataManager.Load(GameData.player_name);
            if(SaveDataManager.saveData.playerCharts.Count > 0)
			{
                tChart.text = SaveDataManager.saveData.playerCharts[0].title + "\n" + SaveDataManager.saveData.playerCharts[0].wavPath;
			}
			else
			{
                tChart.text = "";
			}
		}

		//Init empty measure
		for (int i = 0; i < 3; i++)
		{
			// One starting measure per difficulty keeps measures[d][0] valid for all later code.
			// The bpm and beat fields are still 0 here, and DisplayInfoPanel checks for that 0 to
			// fill in the song's values.
			measures.Add(new List<Measure>());
			measures[i].Add(new Measure { bpm = bpm, beat = beat, scrollSpeed = speed });
		}

		panelLong.SetActive(false);
		frontPanel.SetActive(false);

		//Marker prefabは管理しやすいようリストにする
		Markers.Add(note1);
		// Kept in type order, so Markers[type - 1] gives the prefab for note types 1 to 3.
		Markers.Add(note2);
		Markers.Add(note3);

		//Initialize the chart editor
		ifLPB.text = lpb.ToString();
		// Creates the slot lines before anything calls UpdateBeat, which indexes into them.
		DrawLines(lpb);
        // Set by TestPlay before it leaves for the game scene. Coming back, the editor reloads the
        // saved file and returns to the difficulty and measure that were being tested.
        if (GameData.editMode)
        {
            // Cleared first, so a later plain entry into the scene starts fresh.
            GameData.editMode = false;

            //編集データのロード
            LoadChartFile(GameData.chart.chartFile);

            // Turns the difficulty name back into its index; an unknown name leaves difficulty
            // unchanged.
            switch (GameData.difficulty){
                case "EASY":
                    difficulty = 0;
                    break;
                case "NORMAL":
                    difficulty = 1;
                    break;
                case "HARD":
                    difficulty = 2;
                    break;
            }
            dDifficulty.value = difficulty;
            // Closing the info panel applies the field values that LoadChartFile just filled,
            // turns editMode on and redraws.
            DisplayInfoPanel(false);
            UpdateMeasure(GameData.startMeasure);

            initialPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Runs every frame. The three value fields in the advanced panel can only be edited while
    /// their toggle is on.
    /// </summary>
    private void Update()
    {
        ifBPM.interactable = toggle_BPM.isOn;
        ifSpeed.interactable = toggle_speed.isOn;
        ifBeat.interactable = toggle_beat.isOn;
        // Nothing below runs while a panel, dialog or playback has turned editMode off.
        if (editMode)
		{
			//check LPB
			if (ifLPB.text!="" && ifLPB.text != "-")
			{
				// The empty and "-" checks skip text that int.Parse cannot read while the user is
				// still typing. Values of 0 or below are reset to "1".
				if (int.Parse(ifLPB.text) <= 0)
				{
					ifLPB.text = "1";
				}
				// A different LPB rebuilds the current measure with empty slots, so the notes in
				// that measure are discarded.
				if (int.Parse(ifLPB.text) != lpb)
				{
					lpb = int.Parse(ifLPB.text);
					UpdateLPB();
					DrawLines(lpb);
				}
			}

			//difficulty dropdown
			if (dDifficulty.value != difficulty)
			{
				Debug.Log(strDifficulties[dDifficulty.value] + "の編集に切り替えます");
				ShowDialog(strDifficulties[dDifficulty.value] + "の編集に切り替えました。");
				Clear_Markers(measures[difficulty][selectedMeasure]);
				difficulty = dDifficulty.value;
				selectedMeasure = 0;
				selectedBeat = 0;
				ReDraw(measures[difficulty][0]);
				tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure +1, measures[difficulty].Count);
			}

			//level
			if (iflevel.text != "")
			{
				// Writes the level straight into the chart on every change. A non-numeric text
				// makes int.Parse throw.
				if(int.Parse(iflevel.text) != chart.level[difficulty]){
					chart.level[difficulty] = int.Parse(iflevel.text);
				}
			}

			//delay
			if (float.TryParse(ifDelay.text, out _))
			{
				// A changed delay moves the start of every later measure, so all times are
				// rebuilt. Each time is the previous time plus 60 / bpm * beat plus the next
				// measure's delay. For example, bpm 120 and beat 4 give 2 s, and with a next delay
				// of 0.5 the next measure starts at 2.5 s.
				if(float.Parse(ifDelay.text)!= measures[difficulty][selectedMeasure].delay)
				{
					measures[difficulty][selectedMeasure].delay = float.Parse(ifDelay.text);

					//update time
					measures[difficulty][0].time = 0;
                    for (int i = 0; i< measures[difficulty].Count()-1; i++)
					{
						measures[difficulty][i+1].time = measures[difficulty][i].time + 60 / measures[difficulty][i].bpm * measures[difficulty][i].beat+ measures[difficulty][i+1].delay;
					}
                }
			}

			//scrollbar position
			int currentMeasure = Mathf.RoundToInt(scrollbar.value * (measures[difficulty].Count - 1));
			if (selectedMeasure != currentMeasure)
			{
				// UpdateMeasure calls ReDraw, which resets scrollbar.value from the rounded index.
				// Restoring the dragged value keeps the handle under the pointer.
				float val = scrollbar.value;
				UpdateMeasure(currentMeasure);
				scrollbar.value = val;
			}

			float scroll = Input.GetAxis("Mouse ScrollWheel");

			//change lpb
			if (Input.GetKeyDown(KeyCode.UpArrow) || ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && scroll > 0))
			{
				IncreaseLPB(true);
			}
			else if (Input.GetKeyDown(KeyCode.DownArrow) || ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && scroll < 0))
			{
				IncreaseLPB(false);
			}

			//小節変える
			if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
			{
				if (Input.GetKeyDown(KeyCode.RightArrow))
				{
					NextMeasure(true);
				}
				else if (Input.GetKeyDown(KeyCode.LeftArrow))
				{
					NextMeasure(false);
				}
			}
			else if (Input.GetKeyDown(KeyCode.RightArrow) && selectedBeat < lines.Count / 2 - 1)
			{
				UpdateBeat(selectedBeat + 1);
				tBeat.text = string.Format("{0}/{1}", selectedBeat + 1, lpb);
			}
			else if (Input.GetKeyDown(KeyCode.LeftArrow) && selectedBeat > 0)
			{
				UpdateBeat(selectedBeat - 1);
				tBeat.text = string.Format("{0}/{1}", selectedBeat + 1, lpb);
			}

			//Save
			if (Input.GetKeyDown(KeyCode.M))
			{
				MakeChart();
			}

			//Play BGM
			if (Input.GetKeyDown(KeyCode.Space))
			{
				// Only an existing file with the ".mp3" extension is played. The method returns so
				// that no dialog is shown, and the coroutine turns editMode off itself.
				if (File.Exists(chart.wav) && Path.GetExtension(chart.wav) == ".mp3")
				{
					StartCoroutine(PlayBGM(chart.wav));
					return;
				}
				Debug.Log("mp3ファイルが存在しません。");
				ShowDialog("有効なmp3ファイルパスを指定してください。");
			}

		}
    }

    /// <summary>
    /// Cycles the selected chart forward or backward (restricted mode).
    /// </summary>
    public void NextChart(bool next)
    {
        // A modulo that wraps negative values into 0..b-1. For example, mod(-1, 3) adds 3 to get 2
        // and returns 2, while C#'s % would give -1.
        int mod(int a, int b)
        {
            int result = 0;
            if (a < 0)
            {
                while (a < 0)
                {
                    a += b;
                }
                result = a % b;
            }
            else
            {
                result = a % b;
            }
            return result;
        }
        int numberOfCharts = SaveDataManager.saveData.playerCharts.Count;
        // Does nothing outside restricted mode or when there are no saved charts, which also keeps
        // mod from dividing by zero.
        if (restricted_mode && numberOfCharts > 0)
        {
            if (next)
            {
                selectedChart = mod(selectedChart + 1, numberOfCharts);
            }
            else
            {
                selectedChart = mod(selectedChart - 1, numberOfCharts);
            }
            tChart.text = SaveDataManager.saveData.playerCharts[selectedChart].title + "\n" + SaveDataManager.saveData.playerCharts[selectedChart].wavPath;
        }
    }

    /// <summary>
    /// Adds or toggles a note on the current edit position.
    /// </summary>
    /// <param name="type">Type of note: 1=normal, 2=flick, 3=long.</param>
    /// <param name="gate">Target gate index (0-7).</param>
    public void AddNote(int type, int gate)
    {
		//0でaddNoteをしても何もしない
		if(type != 0)
		{
			// A spot inside a long note's span is refused when it is on the same gate or on the
			// other half.
			bool prev_check = true;
			if (!checkLongNotes(gate))
			{
				prev_check = false;
			}
			// The slot's empty placeholder note is reused for the first real note. The marker's x
			// is -9.1 + 19 * slot / lpb: slot 2 of 4 gives 0.4. Its y for gate 7 gives -3.55.
			if (measures[difficulty][selectedMeasure].simulNotes[selectedBeat][0].type == 0 && prev_check)
			{
				measures[difficulty][selectedMeasure].simulNotes[selectedBeat][0].type = type;
				measures[difficulty][selectedMeasure].simulNotes[selectedBeat][0].gate = gate;
				measures[difficulty][selectedMeasure].simulNotes[selectedBeat][0].noteMarker = Instantiate(Markers[type - 1], new Vector3(-9.1f + 19f * selectedBeat / lpb, 4.78f - 8.33f * gate / 7f, 0), Quaternion.Euler(0, 0, 0));
				// A long note opens the length panel and pauses editing. ConfirmLong later reads
				// this note as the slot's last entry.
				if (type == 3)
				{
					panelLong.SetActive(true);
					editMode = false;
				}
			}
			else
			{
				// The slot already has real notes. A note on the same gate blocks adding; if the
				// new type is 1, that note is removed instead, which makes a second press on the
				// same gate act as a toggle.
				foreach (ChartNote n in measures[difficulty][selectedMeasure].simulNotes[selectedBeat])
				{
					if (n.gate == gate)
					{
						prev_check = false;
						if (type == 1)
						{
							Destroy(n.noteMarker);
							// The note is removed only when others remain in the slot. The last
							// note becomes the type-0 placeholder, so the slot never ends up
							// empty. The break is needed because the list was changed while being
							// enumerated.
							if (measures[difficulty][selectedMeasure].simulNotes[selectedBeat].Count > 1)
							{
								measures[difficulty][selectedMeasure].simulNotes[selectedBeat].Remove(n);
								break;
							}
							n.type = 0;
						}
					}
					// A note on the other half of the gates blocks the add, so notes in one slot
					// all stay on one half.
					if(gate / 4 != n.gate / 4)
					{
						prev_check = false;
					}
				}
				// Reached only when nothing in the slot blocked it. The new note is added at the
				// end of the slot, where ConfirmLong expects it.
				if (prev_check)
				{
					ChartNote cn = new ChartNote();
					cn.type = type;
					cn.gate = gate;
					cn.noteMarker = Instantiate(Markers[type - 1], new Vector3(-9.1f + 19f * selectedBeat / lpb, 4.78f - 8.33f * gate / 7f, 0), Quaternion.Euler(0, 0, 0));
					measures[difficulty][selectedMeasure].simulNotes[selectedBeat].Add(cn);
					if (type == 3)
					{
						panelLong.SetActive(true);
						editMode = false;
					}
				}

			}

			// Refreshes the measure code, the counter and the long-note bars after every add or
			// toggle.
			tMeasureCode.text = measures[difficulty][selectedMeasure].ToString();
			tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure + 1, measures[difficulty].Count);
			DrawLongNotes(selectedMeasure);
		}

        
	}

    /// <summary>
    /// Checks if a note at given gate overlaps with existing long notes in time.
    /// </summary>
    /// <param name="gate">Target gate index to check.</param>
    /// <returns>True if no conflict; otherwise false.</returns>
    public bool checkLongNotes(int gate)
	{
		// Scans every long note in the current difficulty and returns false when the selected slot
		// falls within its span and the gate conflicts. Only the selected measure and slot are
		// tested, not the whole length of a new note.
		bool result = true;
		for(int i = 0;i < measures[difficulty].Count; i++)
		{
			for (int j = 0; j < measures[difficulty][i].simulNotes.Count; j++)
			{
				foreach(ChartNote n in measures[difficulty][i].simulNotes[j])
				{
					if (n.type == 3)
					{
						//始まりと終わりの小節数、終わりの拍数を取得
						int startMeasure = i;
						int lastMeasure = 0;
						float startBeat = 0;
						float endBeat = 0;
						// Finds the end by counting beats from the start of the note's measure.
						// For example, slot 2 of 4 with beat 4 and longBeat 5 gives 2 + 5 = 7.
						// That measure's beat 4 is less than 7, leaving 3, and the next measure
						// (beat 4 >= 3) becomes lastMeasure with endBeat 3.
						float leftBeat = j / Convert.ToSingle(measures[difficulty][i].simulNotes.Count) * measures[difficulty][i].beat + n.longBeat;
						for(int k = i; k < measures[difficulty].Count; k++)
						{
							if (measures[difficulty][k].beat < leftBeat)
							{
								leftBeat = leftBeat - measures[difficulty][k].beat;
							}
							else
							{
								lastMeasure = k;
								endBeat = leftBeat;
								break;
							}
							// If the walk runs past the last measure, lastMeasure becomes Count
							// and endBeat stays 0.
							lastMeasure = k + 1;
						}

						//いま編集してる小節が範囲内に入っているかをチェック
						if (selectedMeasure >= startMeasure && selectedMeasure <= lastMeasure)
						{
							if(selectedMeasure == startMeasure)
							{
								// In the starting measure the span begins at the note's slot,
								// scaled with lpb and the selected measure's beat. In later
								// measures startBeat stays 0.
								startBeat = j / Convert.ToSingle(lpb) * measures[difficulty][selectedMeasure].beat;
							}
							// When the note goes on past this measure, the span here ends at the
							// current beat field, which ReDraw set from this measure.
							if(selectedMeasure < lastMeasure)
							{
								endBeat = beat;
							}
							
							Debug.Log(string.Format("startBeat={0}", startBeat));
							Debug.Log(string.Format("endBeat={0}", endBeat));
							Debug.Log(string.Format("current={0}", selectedBeat / Convert.ToSingle(lpb) * beat));
							// The bounds are inclusive, so the long note's own starting slot
							// counts as inside the span.
							if (selectedBeat / Convert.ToSingle(lpb) * beat >= startBeat && selectedBeat / Convert.ToSingle(lpb) * beat <= endBeat)
							{
								//そのレーンにて同時押しになっている(同じGateにすでにノーツが存在している)
								if (n.gate / 4 != gate / 4 || n.gate == gate)
								{
									result = false;
								}
							}
						}

						
					}
				}
			}
		}
		return result;
		
	}

    /// <summary>
    /// Confirms long note length and updates display if valid.
    /// </summary>
    public void ConfirmLong()
	{
		//入力フィールドに値が入っているとき他のノーツと重ならないことをチェックして
		//問題なければノーツを登録する
		if (panelLong.activeSelf)
		{
			if (ifLong.text != "")
			{
				bool flag = true;
				// The last note of the selected slot is the long note AddNote just appended or
				// wrote into the placeholder.
				ChartNote c = measures[difficulty][selectedMeasure].simulNotes[selectedBeat][measures[difficulty][selectedMeasure].simulNotes[selectedBeat].Count - 1];
				// Zero or negative lengths are ignored. Text that is not a number makes
				// float.Parse throw.
				if (float.Parse(ifLong.text) > 0)
				{
					//テキスト読み取り
					float longbeat = float.Parse(ifLong.text);
					float leftBeat = longbeat;

					//同時押しが発生するかどうかのチェック
					leftBeat -= 1 / Convert.ToSingle(lpb) * beat;
					for (int i = selectedMeasure; i < measures[difficulty].Count; i++)
					{
						int startBeat = 0;
						if (i == selectedMeasure)
						{
							// In the starting measure the scan begins just after the note's slot.
							// Later measures start at slot 0.
							startBeat = selectedBeat + 1;
						}
						if (leftBeat < 0) break;
						for (int j = startBeat; j < measures[difficulty][i].simulNotes.Count; j++)
						{
							if (leftBeat >= 0)
							{
								foreach (ChartNote n in measures[difficulty][i].simulNotes[j])
								{
									if (n.type != 0)
									{
										//ロングノーツと別のレーン側にノーツがある
										if (n.gate / 4 != c.gate / 4)
										{
											flag = false;
										}
										if (n.gate == c.gate)
										{
											flag = false;
										}
										Debug.Log(string.Format("type:{0} gate:{1}", n.type, n.gate));
									}
								}
								// Each later slot uses its own measure's slot length, so measures
								// with a different LPB or beat are measured correctly.
								leftBeat -= (1 / Convert.ToSingle(measures[difficulty][i].simulNotes.Count) * measures[difficulty][i].beat);
								Debug.Log(string.Format("leftBeat={0}", leftBeat));
							}
						}
					}

					// Only a fitting length closes the panel, stores longBeat and resumes editing.
					if (flag)
					{
						panelLong.SetActive(false);
						c.longBeat = longbeat;
						tMeasureCode.text = measures[difficulty][selectedMeasure].ToString();
						editMode = true;
					}
				}
			}
		}
		// Runs even when the panel is inactive or the check failed, so the bars match the stored
		// notes.
		DrawLongNotes(selectedMeasure);
	}
    /// <summary>
    /// Increase or decrease lines per beat.
    /// </summary>
    /// <param name="b">True to increase, false to decrease.</param>
    public void IncreaseLPB(bool b)
    {
        // Decrease stops at 1. There is no upper limit.
        if (b)
        {
            lpb += 1;
        }
        else if (lpb > 1)
        {
            lpb -= 1;
        }
        UpdateLPB();
    }
    /// <summary>
    /// LPB変更後に空のレーンを生成する
    /// </summary>
    private void UpdateLPB() {
        //Measureオブジェクト更新
        Clear_Markers(measures[difficulty][selectedMeasure]);
        foreach (List<ChartNote> l in measures[difficulty][selectedMeasure].simulNotes)
            foreach (ChartNote n in l) if (n.noteMarker != null) Destroy(n.noteMarker);
        measures[difficulty][selectedMeasure].simulNotes.Clear();
        for (int i = 0; i < lpb; i++)
        {
            measures[difficulty][selectedMeasure].simulNotes.Add(new List<ChartNote>{
                new ChartNote{type = 0}
                });
        }

        ifLPB.text = lpb.ToString();

        // DrawLines resets selectedBeat to 0, so the counter then shows 1/lpb.
        DrawLines(lpb);
        tMeasureCode.text = measures[difficulty][selectedMeasure].ToString();
        tBeat.text = string.Format("{0}/{1}", selectedBeat + 1, lpb);
    }
    /// <summary>
    /// Draws board lines from lpb passed.
    /// </summary>
    /// <param name="count">Number of lines per beat.</param>

    private void DrawLines(int count) {
        // Creates two renderers per slot, one over the upper gate band (y 1.22 to 4.78) and one
        // over the lower band (y -3.55 to 0), so slot i uses lines[2i] and lines[2i+1]. With count
        // 4 the x values are -9.1, -4.35, 0.4 and 5.15.
        selectedBeat = 0;
        foreach (GameObject l in lines)
        {
            Destroy(l);
        }
        lines.Clear();
        for (int i = 0; i < count; i++)
        {
            GameObject gameObject = Instantiate(line);
            gameObject.GetComponent<LineRenderer>().SetPosition(0, new Vector3(-9.1f + 19f * i / count, 1.22f, 0));
            gameObject.GetComponent<LineRenderer>().SetPosition(1, new Vector3(-9.1f + 19f * i / count, 4.78f, 0));
            lines.Add(gameObject);
            gameObject = Instantiate(line);
            gameObject.GetComponent<LineRenderer>().SetPosition(0, new Vector3(-9.1f + 19f * i / count, -3.55f, 0));
            gameObject.GetComponent<LineRenderer>().SetPosition(1, new Vector3(-9.1f + 19f * i / count, 0, 0));
            lines.Add(gameObject);
        }
        // Highlights slot 0 because selectedBeat was just reset. Count must be at least 1, or
        // lines[0] would not exist.
        lines[0].GetComponent<LineRenderer>().startColor = Color.green;
        lines[0].GetComponent<LineRenderer>().endColor = Color.green;
        lines[1].GetComponent<LineRenderer>().startColor = Color.green;
        lines[1].GetComponent<LineRenderer>().endColor = Color.green;
    }
    /// <summary>
    /// Redraws note markers from passed measure's notes.
    /// </summary>
    /// <param name="measure">Measure to redraw.</param>
    private void ReDraw(Measure measure) {
        // Takes LPB from the measure's slot count before drawing, so the lines match the measure
        // rather than the last value typed.
        lpb = measure.simulNotes.Count;
        DrawLines(lpb);


		foreach (List<ChartNote> l in measure.simulNotes)
		{
			foreach(ChartNote n in l)
			{
				// Shows markers that Clear_Markers hid or LoadChartFile created hidden.
				if(n.noteMarker != null)
				{
                    n.noteMarker.SetActive(true);
                }
				
			}
		}

        lpb = measure.simulNotes.Count;
        ifLPB.text = lpb.ToString();
        bpm = measure.bpm;
        ifBPM.text = bpm.ToString();
        _tBPM.text = bpm.ToString();
        speed = measure.scrollSpeed;
        ifSpeed.text = speed.ToString();
        _tSpeed.text = speed.ToString();
        beat = measure.beat;
        ifBeat.text = beat.ToString();
        _tBeat.text = beat.ToString();
        // Reads the selected measure rather than the argument. Every caller passes
        // measures[difficulty][selectedMeasure], so the two are the same.
        tMeasureCode.text = measures[difficulty][selectedMeasure].ToString();
        ifDelay.text = measure.delay.ToString();
        tBeat.text = string.Format("{0}/{1}", selectedBeat + 1, lpb);

        // The handle size is one measure's share of the bar. The value is set only when there are
        // at least two measures, which avoids dividing by zero.
        scrollbar.size = 1f / measures[difficulty].Count();
        if ((measures[difficulty].Count - 1) > 0)
        {
            scrollbar.value = (float)selectedMeasure / (measures[difficulty].Count - 1);
        }

        
            // Shows which line of the saved file holds this measure.
            tLine.text = GetLine() +"行目";

        iflevel.text = chart.level[difficulty].ToString();

        DrawLongNotes(selectedMeasure);

        // Each toggle is turned on only where this measure starts a change: compared with the
        // song's values for measure 0, and with the previous measure after that. Speed 1 is the
        // file default.
        toggle_beat.isOn = false;
        toggle_BPM.isOn = false;
        toggle_speed.isOn = false;
        if (selectedMeasure == 0)
        {
            if(bpm != chart.bpm)
            {
                toggle_BPM.isOn = true;
            }
            if (beat != chart.beat)
            {
                toggle_beat.isOn = true;
            }
            if (speed != 1)
            {
                toggle_speed.isOn = true;
            }
        }
        else
        {

            if (bpm != measures[difficulty][selectedMeasure - 1].bpm)
            {
                toggle_BPM.isOn = true;
            }
            if (beat != measures[difficulty][selectedMeasure - 1].beat)
            {
                toggle_beat.isOn = true;
            }
            if (speed != measures[difficulty][selectedMeasure - 1].scrollSpeed)
            {
                toggle_speed.isOn = true;
            }

        }
        
    }
    
    /// <summary>
    /// Selects the given beat and highlights its lines.
    /// </summary>
    /// <param name="beat">Beat index to select.</param>
    public void UpdateBeat(int beat) {
        // Un-highlights the old slot's two lines and highlights the new pair. Both indices must be
        // below lines.Count / 2.
        lines[selectedBeat * 2].GetComponent<LineRenderer>().startColor = Color.white;
        lines[selectedBeat * 2].GetComponent<LineRenderer>().endColor = Color.white;
        lines[selectedBeat * 2 + 1].GetComponent<LineRenderer>().startColor = Color.white;
        lines[selectedBeat * 2 + 1].GetComponent<LineRenderer>().endColor = Color.white;

        selectedBeat = beat;

        lines[selectedBeat * 2].GetComponent<LineRenderer>().startColor = Color.green;
        lines[selectedBeat * 2].GetComponent<LineRenderer>().endColor = Color.green;
        lines[selectedBeat * 2 + 1].GetComponent<LineRenderer>().startColor = Color.green;
        lines[selectedBeat * 2 + 1].GetComponent<LineRenderer>().endColor = Color.green;
        // The denominator comes from the measure's slot count, not lpb. Callers that write tBeat
        // again use lpb, which ReDraw keeps equal to it.
        tBeat.text = string.Format("{0}/{1}", selectedBeat + 1, measures[difficulty][selectedMeasure].simulNotes.Count);
    }
    /// <summary>
    /// Hide or remove all markers in the specified measure.
    /// </summary>
    /// <param name="measure">Measure to clear markers from.</param>

    private void Clear_Markers(Measure measure) {
        // Markers are hidden, not destroyed, so ReDraw can show them again when this measure is
        // revisited.
        foreach (List<ChartNote> l in measure.simulNotes)
        {
            foreach (ChartNote n in l) {
				if (n.noteMarker != null)
				{
					n.noteMarker.SetActive(false);
				}
            }
        }
        // Long-note bars are destroyed because DrawLongNotes rebuilds them for each measure shown.
        foreach (GameObject l in longNoteLines) {
            Destroy(l);
        }
        longNoteLines.Clear();
    }
    /// <summary>
    /// Draw visual long-note lines for display.
    /// </summary>
    /// <param name="m">Index of measure to draw.</param>
    private void DrawLongNotes(int m) {
		// Removes the old bars and draws one magenta bar for every long note whose span reaches
		// measure m. The end is found with the same beat walk as in checkLongNotes.
		foreach (GameObject l in longNoteLines)
		{
			Destroy(l);
		}
		longNoteLines.Clear();


		for (int i = 0; i < measures[difficulty].Count; i++)
		{

			for (int j = 0; j < measures[difficulty][i].simulNotes.Count; j++)
			{
				foreach (ChartNote n in measures[difficulty][i].simulNotes[j])
				{
					if (n.type == 3)
					{
						//始まりと終わりの小節数、終わりの拍数を取得
						int startMeasure = i;
						int lastMeasure = 0;
						float endBeat = 0;
						float leftBeat = j / Convert.ToSingle(measures[difficulty][i].simulNotes.Count) * measures[difficulty][i].beat + n.longBeat;
						for (int k = i; k < measures[difficulty].Count; k++)
						{
							if (measures[difficulty][k].beat < leftBeat)
							{
								leftBeat = leftBeat - measures[difficulty][k].beat;
							}
							else
							{
								lastMeasure = k;
								endBeat = leftBeat;
								break;
							}
							lastMeasure = k + 1;
						}

						//いま編集してる小節が範囲内に入っているかをチェック
						if (m >= startMeasure && m <= lastMeasure)
						{
							// By default a bar spans the full width, -9.1 to 9.9 (-9.1 + 19), at
							// the gate's y position.
							Vector3 startPos = new Vector3(-9.1f, 4.78f - 8.33f * n.gate / 7f, 0);
							Vector3 endPos = new Vector3(9.9f, 4.78f - 8.33f * n.gate / 7f, 0);
							//最初の小節なら始点を変更する
							if (m == startMeasure)
							{
								// In the starting measure the bar begins at the note's slot, with
								// x as for markers.
								startPos = new Vector3(-9.1f + 19f * j / lpb, 4.78f - 8.33f * n.gate / 7f, 0);
							}
							//最後の小節なら終点を変更する
							if (m == lastMeasure)
							{
								// In the last measure the bar ends at endBeat out of that
								// measure's beat. For example, endBeat 3 of 4 gives -9.1 + 14.25 =
								// 5.15.
								endPos = new Vector3(-9.1f + (19f * endBeat) / measures[difficulty][m].beat, 4.78f - 8.33f * n.gate / 7f, 0);
							}
							GameObject gameObject = Instantiate(line);
							gameObject.GetComponent<LineRenderer>().SetPosition(0, startPos);
							gameObject.GetComponent<LineRenderer>().SetPosition(1, endPos);
							gameObject.GetComponent<LineRenderer>().startColor = Color.magenta;
							gameObject.GetComponent<LineRenderer>().endColor = Color.magenta;
							gameObject.GetComponent<LineRenderer>().startWidth = 0.3f;
							gameObject.GetComponent<LineRenderer>().endWidth = 0.3f;
							longNoteLines.Add(gameObject);
						}
					}
				}
			}
		}
	}

    /// <summary>
    /// Writes the editor state to a .chart file.
    /// </summary>
    /// <returns>True if no difficulty has any content; false if content was written.</returns>
    public bool MakeChart()
    {
        // Builds the whole file in memory and then overwrites the target. It returns false once
        // any difficulty produced a section.
        bool result = true;
        string chartText = "";
        // Text header fields are written only when they are non-empty. GetLine counts them with
        // the same conditions, so the two must change together.
        if (chart.songID != "")
        {
            chartText += "ID:" + chart.songID + "\n";
        }
        if (chart.songTitle != "")
        {
            chartText += "TITLE:" + chart.songTitle + "\n";
        }
        if (chart.composer != "")
        {
            chartText += "COMPOSE:" + chart.composer + "\n";
        }
        if (chart.illustrator != "")
        {
            chartText += "ILLUST:" + chart.illustrator + "\n";
        }
        if (chart.chartEditor != "")
        {
            chartText += "CHARTEDIT:" + chart.chartEditor + "\n";
        }
        // WAVE is left out in restricted mode. Loading there takes the audio path from the saved
        // player-chart record instead.
        if (chart.wav != "" && !restricted_mode)
        {
            chartText = chartText + "WAVE:" + chart.wav + "\n";
        }

        // Invariant culture writes numbers with a "." decimal point, matching the InvariantCulture
        // parsing in the loaders.
        chartText += string.Format(CultureInfo.InvariantCulture, "BPM:{0}\n", chart.bpm);
        chartText += string.Format(CultureInfo.InvariantCulture, "SONGVOL:{0}\n", chart.songVol);
        chartText += string.Format(CultureInfo.InvariantCulture, "OFFSET:{0}\n", chart.offset);
        chartText += string.Format("BEAT:{0}\n\n", chart.beat.ToString());

        for (int i = 0; i < 3; i++)
        {
			// A difficulty is written only when it has more than one measure or its single measure
			// has notes.
			if (measures[i].Count > 1 || (measures[i][0].ToString() != "0"))
            {
                result = false;
                chartText += string.Format("DIFFICULTY:{0},{1}\n", strDifficulties[i], chart.level[i]);
                chartText = chartText + "#START\n";
                // Commands for the first measure are written only where it differs from the song
                // defaults (speed 1, the header BPM and BEAT).
                if (measures[i][0].scrollSpeed != 1f)
                {
                    chartText += string.Format(CultureInfo.InvariantCulture, "#SCROLLSPEED {0}\n", measures[i][0].scrollSpeed);
                }
                if (measures[i][0].bpm != chart.bpm)
                {
                    chartText += string.Format(CultureInfo.InvariantCulture, "#BPMCHANGE {0}\n", measures[i][0].bpm);
                }
                if (measures[i][0].beat != chart.beat)
                {
                    chartText += string.Format("#BEAT {0}\n", measures[i][0].beat.ToString());
                }
                if (measures[i][0].delay != 0)
                {
                    chartText += string.Format(CultureInfo.InvariantCulture, "#DELAY {0}\n", measures[i][0].delay);
                }

                chartText = chartText + measures[i][0].ToString() + "\n";

                // Later measures write SCROLLSPEED, BPMCHANGE and BEAT only when the value changes
                // from the previous measure. DELAY is written whenever it is non-zero, because
                // loaders apply it to the next measure line only.
                for (int j = 1; j < measures[i].Count; j++)
                {
                    if (measures[i][j].scrollSpeed != measures[i][j - 1].scrollSpeed)
                    {
                        chartText += string.Format(CultureInfo.InvariantCulture, "#SCROLLSPEED {0}\n", measures[i][j].scrollSpeed);
                    }
                    if (measures[i][j].bpm != measures[i][j - 1].bpm)
                    {
                        chartText += string.Format(CultureInfo.InvariantCulture, "#BPMCHANGE {0}\n", measures[i][j].bpm);
                    }
                    if (measures[i][j].beat != measures[i][j - 1].beat)
                    {
                        chartText += string.Format("#BEAT {0}\n", measures[i][j].beat.ToString());
                    }
                    if (measures[i][j].delay != 0)
                    {
                        chartText += string.Format(CultureInfo.InvariantCulture, "#DELAY {0}\n", measures[i][j].delay);
                    }

                    chartText = chartText + measures[i][j].ToString() + "\n";
                }
				chartText += "#END\n\n";

            }
        }

        string permanentPath = "";
        string permanentName = "";
        // Without a chart path, the file goes in the audio file's folder. Its name is the song ID,
        // or else the audio file's name, or else "NewChart". With no audio path the folder is ""
        // and the file is written relative to the working directory.
        if (ifChartPath.text == "")
        {
            if (chart.wav != "")
            {
                permanentPath = Path.GetDirectoryName(chart.wav);
            }
            if (chart.songID == "")
            {
                if (chart.wav == "")
                {
                    permanentName = "NewChart";
                }
                else
                {
                    permanentName = Path.GetFileNameWithoutExtension(chart.wav);
                }
            }
            else
            {
                permanentName = chart.songID;
            }
        }
		else
		{
            permanentPath = Path.GetDirectoryName(ifChartPath.text);
            permanentName = Path.GetFileNameWithoutExtension(ifChartPath.text);
        }

		// In restricted mode the chart always sits next to its audio file with the same base name,
		// which overrides the choices above.
		if (restricted_mode)
		{
            permanentPath = Path.GetDirectoryName(chart.wav);
            permanentName = Path.GetFileNameWithoutExtension(chart.wav);
        }

        string permanentFullPath = Path.Combine(permanentPath, permanentName + ".chart");
        StreamWriter writer = new StreamWriter(permanentFullPath);
        // WriteLine adds one more newline after the text, which already ends with a blank line.
        writer.WriteLine(chartText);
        writer.Close();

        Debug.Log(Path.GetFullPath(permanentFullPath) + "に上書き保存しました");
        Notify(Path.GetFullPath(permanentFullPath) + "に上書き保存しました");
        // Stores the full path, so later saves, reloads and OpenChartFile use the same file.
        ifChartPath.text = Path.GetFullPath(permanentFullPath);
        chart.chartFile = ifChartPath.text;
        return result;
    }

    /// <summary>
    /// Show or hide chart metadata info panel.
    /// </summary>
    /// <param name="b">If true, open panel; if false, apply the entered values and close.</param>
    public void DisplayInfoPanel(bool b)
    {
        // Opening the panel pauses editing. Closing applies the fields only when BPM, volume,
        // offset and beat are all filled in.
        if (b)
        {
            editMode = false;
            mainUI.SetActive(false);
            infoPanel.SetActive(true);
        }
        else
        {
            if (ifBPM_InfoPanel.text != "" && ifVol.text != "" && ifOffset.text != "" && ifBeat_InfoPanel.text != "")
            {
                chart.songID = ifID.text;
                chart.songTitle = ifTitle.text;
                chart.composer = ifCompose.text;
                chart.illustrator = ifIllust.text;
                chart.chartEditor = ifEdit.text;
                // These parse with the current culture and throw on text that is not a number.
                chart.bpm = float.Parse(ifBPM_InfoPanel.text);
                chart.songVol = float.Parse(ifVol.text);
                chart.offset = float.Parse(ifOffset.text);
                chart.beat = int.Parse(ifBeat_InfoPanel.text);
                chart.wav = ifWav.text;

                // In restricted mode the audio must be an existing .mp3. The chart fields above
                // have already been set even when this returns early.
                if (restricted_mode)
                {
                    if (ifWav.text == "")
                    {
                        return;
                    }
                    if (!File.Exists(chart.wav) || Path.GetExtension(chart.wav) != ".mp3")
                    {
                        return;
                    }
                    string P_Path = Path.GetDirectoryName(chart.wav);
                    string P_Name = Path.GetFileNameWithoutExtension(chart.wav);
                    // Derives the chart path next to the audio file and records it in the player's
                    // save data.
                    ifChartPath.text = Path.GetFullPath(P_Path + "/" + P_Name + ".chart");
                    SaveDataManager.Load(GameData.player_name);
                    SaveDataManager.UpdatePlayerChart(chart.songTitle, chart.wav, ifChartPath.text);
                    SaveDataManager.Save(GameData.player_name);
                }
				//最初の小節のBPM、拍子が未設定の時、曲の値を入れる
                if (measures[0][0].bpm == 0)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        measures[i][0].bpm = chart.bpm;
                        measures[i][0].beat = chart.beat;
                    }
                    bpm = chart.bpm;
                    ifBPM.text = bpm.ToString();
                    _tBPM.text = bpm.ToString();
                    beat = chart.beat;
                    ifBeat.text = beat.ToString();
                    _tBeat.text = beat.ToString();
                }
                tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure + 1, measures[difficulty].Count);

                // Gives the new song BPM to the leading run of measures that shared the old first
                // BPM, stopping at the first change. For example, [120, 120, 150] with a song BPM
                // of 130 becomes [130, 130, 150], and all start times are then rebuilt.
                for (int d = 0; d < 3; d++)
                {
                if (chart.bpm != measures[d][0].bpm)
                {
                    float changeBpmVal = measures[d][0].bpm;
                    for (int i = 0; i < measures[d].Count; i++)
                    {
						//最初の小節と違うBPMになったら止める
                        if (measures[d][i].bpm != changeBpmVal) {
                            break;
                        }
                        measures[d][i].bpm = chart.bpm;
                    }
                    measures[d][0].time = 0;

                    // 初めの小節以外の時間の計算
                    for (int i = 0; i < measures[d].Count - 1; i++)
                    {
                        measures[d][i + 1].time = measures[d][i].time + 60 / measures[d][i].bpm * measures[d][i].beat + measures[d][i + 1].delay; 
                    }
                }

				// Does the same for the beat count, so measures after a #BEAT change keep their
				// own value.
				if (chart.beat != measures[d][0].beat)
				{
					int changeBeatVal = measures[d][0].beat;
					for (int i = 0; i < measures[d].Count; i++)
					{
						if (measures[d][i].beat != changeBeatVal) {
							break;
						}

						measures[d][i].beat = chart.beat;
					}
					measures[d][0].time = 0;
					for (int i = 0; i < measures[d].Count - 1; i++)
					{
						measures[d][i + 1].time = measures[d][i].time + 60 / measures[d][i].bpm * measures[d][i].beat + measures[d][i + 1].delay;
					}
				}
                }

				// Leaves the info panel for the editor and redraws the current measure with the
				// applied values.
				editMode = true;
                infoPanel.SetActive(false);
                bCancel.SetActive(false);
                mainUI.SetActive(true);
                ReDraw(measures[difficulty][selectedMeasure]);
            }
		}

    }

	/// <summary>
	/// Opening the advanced panel pauses editing. Closing applies each value whose toggle is on.
	/// </summary>
	public void OpenAdvanced(bool open)
	{
		if (open)
		{
			editMode = false;
			advancedPanel.SetActive(true);
        }
		else{
			if(toggle_BPM.isOn && ifBPM.text != "")
			{
                float prevBPM = bpm;
                bpm = float.Parse(ifBPM.text);

                // Applies the new BPM from the selected measure forward while measures still hold
                // the old value. For example, [120, 120, 120, 150] with the second measure set to
                // 140 gives [120, 140, 140, 150].
                for (int i = selectedMeasure; i < measures[difficulty].Count; i++)
                {
                    if (measures[difficulty][i].bpm != prevBPM) {
                        break;
                    }
                    measures[difficulty][i].bpm = bpm;
                }
                // BPM and beat both change measure lengths, so start times are rebuilt after
                // either. Scroll speed does not enter the time formula.
                measures[difficulty][0].time = 0;
                for (int i = 0; i < measures[difficulty].Count - 1; i++)
                {
                    measures[difficulty][i + 1].time = measures[difficulty][i].time + 60 / measures[difficulty][i].bpm * measures[difficulty][i].beat + measures[difficulty][i + 1].delay;
                }
            }
            if (toggle_beat.isOn && ifBeat.text != "")
            {
                int prevBeat = beat;
                beat = int.Parse(ifBeat.text);

                // Same forward run for the beat count, stopping at the first measure with a
                // different beat.
                for (int i = selectedMeasure; i < measures[difficulty].Count; i++)
                {
                    if (measures[difficulty][i].beat != prevBeat) {
                        break;
                    }
                    measures[difficulty][i].beat = beat;
                }
                measures[difficulty][0].time = 0;
                for (int i = 0; i < measures[difficulty].Count - 1; i++)
                {
                    measures[difficulty][i + 1].time = measures[difficulty][i].time + 60 / measures[difficulty][i].bpm * measures[difficulty][i].beat + measures[difficulty][i + 1].delay;
                }
            }
            
            if (toggle_speed.isOn && ifSpeed.text != "")
			{
                float prevSpeed = speed;
                speed = float.Parse(ifSpeed.text);

                // Same forward run for scroll speed. No time update is needed.
                for (int i = selectedMeasure; i < measures[difficulty].Count; i++)
			    {
                    if (measures[difficulty][i].scrollSpeed != prevSpeed) {
                        break;
                    }
                    measures[difficulty][i].scrollSpeed = speed;
                }
            }
            advancedPanel.SetActive(false);
            editMode = true;
        }
	}
    /// <summary>
    /// Move to next or previous measure, adjusting lane and UI.
    /// </summary>
    /// <param name="b">True for next measure, false for previous.</param>
    public void NextMeasure(bool b)
    {
        if (b)
        {
            // Moving past the last measure appends one that copies the current BPM, beat, speed
            // and LPB. It starts where the current measure ends, with no delay.
            if (selectedMeasure == measures[difficulty].Count - 1)
            {
                Debug.Log(measures.Count);
                Debug.Log(difficulty);
                measures[difficulty].Add(new Measure { bpm = bpm,beat = beat, scrollSpeed = speed,time = measures[difficulty][selectedMeasure].time + 60 / measures[difficulty][selectedMeasure].bpm * measures[difficulty][selectedMeasure].beat});
                measures[difficulty][selectedMeasure + 1].simulNotes.Clear();
                for (int i = 0; i < lpb; i++)
                {
                    measures[difficulty][selectedMeasure + 1].simulNotes.Add(new List<ChartNote>{
                        new ChartNote{type = 0}
                        });
                }
                ifLPB.text = lpb.ToString();
            }
            else
			{
                // The next measure keeps its own slot count. ReDraw also sets lpb from it.
                lpb = measures[difficulty][selectedMeasure + 1].simulNotes.Count;
                ifLPB.text = lpb.ToString();
            }
            Clear_Markers(measures[difficulty][selectedMeasure]);
            selectedMeasure += 1;
            ReDraw(measures[difficulty][selectedMeasure]);
            tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure + 1, measures[difficulty].Count);
        }
        else
        {
            // Moving back does nothing at the first measure.
            if (selectedMeasure > 0)
            {
                Clear_Markers(measures[difficulty][selectedMeasure]);
                selectedMeasure -= 1;
                lpb = measures[difficulty][selectedMeasure].simulNotes.Count;
                ifLPB.text = lpb.ToString();
                ReDraw(measures[difficulty][selectedMeasure]);
                tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure + 1, measures[difficulty].Count);
            }
        }
        tMeasureCode.text = measures[difficulty][selectedMeasure].ToString();
    }
    /// <summary>
    /// Update selected measure and redraw lane structure.
    /// </summary>
    /// <param name="m">Measure index to display.</param>
    public void UpdateMeasure(int m)
    {
        // Out-of-range indices are ignored, so callers can pass values that were never checked.
        if (m >= 0 && m < measures[difficulty].Count)
        {
            Clear_Markers(measures[difficulty][selectedMeasure]);
            selectedMeasure = m;
            lpb = measures[difficulty][selectedMeasure].simulNotes.Count;
            ifLPB.text = lpb.ToString();
            ReDraw(measures[difficulty][selectedMeasure]);
            tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure + 1, measures[difficulty].Count);
            tMeasureCode.text = measures[difficulty][selectedMeasure].ToString();
        }
    }
    /// <summary>
    /// Calculates the line of the chart file that holds the selected measure.
    /// </summary>
    private int GetLine() {
        int lines = 0;
        //header
        if (chart.songID != "")
        {
            lines += 1;
        }
        if (chart.songTitle != "")
        {
            lines += 1;
        }
        if (chart.composer != "")
        {
            lines += 1;
        }
        if (chart.illustrator != "")
        {
            lines += 1;
        }
        if (chart.chartEditor != "")
        {
            lines += 1;
        }
        if (chart.wav != "" && !restricted_mode)
        {
            lines += 1;
        }
        // Five fixed header lines: BPM, SONGVOL, OFFSET, BEAT and the blank line after them,
        // matching MakeChart.
        lines += 5;

        //lines for difficulteis
        for (int e = 0; e < difficulty; e++)
        {
            //more than 1 measures or notes present
            if (measures[e].Count > 1 || measures[e][0].ToString() != "0")
            {
                // The DIFFICULTY and #START lines.
                lines += 2;

                if (measures[e][0].scrollSpeed != 1f)
                {
                    lines += 1;
                }
                if (measures[e][0].bpm != chart.bpm)
                {
                    lines += 1;
                }
                if (measures[e][0].beat != chart.beat)
                {
                    lines += 1;
                }
				if(measures[e][0].delay != 0f)
				{
                    lines += 1;
                }
				lines += 1; //小節の行


                for (int j = 1; j < measures[e].Count; j++)
                {
                    if (measures[e][j].scrollSpeed != measures[e][j - 1].scrollSpeed)
                    {
                        lines += 1;
                    }
                    if (measures[e][j].bpm != measures[e][j - 1].bpm)
                    {
                        lines += 1;
                    }
                    if (measures[e][j].beat != measures[e][j - 1].beat)
                    {
                        lines += 1;
                    }
					if(measures[e][j].delay != 0f)
					{
						lines += 1;
					}

					lines += 1; //小節の行
                }
                // The #END line and the blank line after it.
                lines += 2;
            }
        }

        // The current difficulty's DIFFICULTY and #START lines. This section is counted even if
        // MakeChart would skip it.
        lines += 2;
        if (measures[difficulty][0].scrollSpeed != 1f)
        {
            lines += 1;
        }
        if (measures[difficulty][0].bpm != chart.bpm)
        {
            lines += 1;
        }
        if (measures[difficulty][0].beat != chart.beat)
        {
            lines += 1;
        }
        if (measures[difficulty][0].delay != 0f)
        {
            lines += 1;
        }
		lines += 1; //小節の行


        // Counts command lines and the note line for each measure up to and including the selected
        // one. The result is that measure's 1-based line number. For example, with no text header,
        // difficulty 0 and measure 0 with no commands: 5 + 2 + 1 = 8.
        for (int j = 1; j < selectedMeasure + 1; j++)
        {
            if (measures[difficulty][j].scrollSpeed != measures[difficulty][j - 1].scrollSpeed)
            {
                lines += 1;
            }
            if (measures[difficulty][j].bpm != measures[difficulty][j - 1].bpm)
            {
                lines += 1;
            }
            if (measures[difficulty][j].beat != measures[difficulty][j - 1].beat)
            {
                lines += 1;
            }
			if(measures[difficulty][j].delay != 0f)
			{
				lines += 1;
			}

			lines += 1; //小節の行
        }

        return lines;
    }
    /// <summary>
    /// Continue from the start panel, depending on the argument given.
    /// </summary>
    /// <param name="arg">"newChart" to create new; "openChartFile" to open the chart at the entered path; "openChartFile_restricted" to open the selected player chart.</param>
    public void CloseInitialPanel(string arg)
	{
		// "newChart" goes straight to the info panel with no chart path, so MakeChart will pick a
		// path itself.
		if (arg == "newChart")
		{
			initialPanel.SetActive(false);
			infoPanel.SetActive(true);
			ifChartPath.text = "";
		}else if (arg == "openChartFile" && ifChartPath.text != "")
		{
			// The file is fully parsed as a test run first, so a bad file does not leave the
			// editor half loaded.
			if (ValidateChartFile(ifChartPath.text))
			{
				LoadChartFile(ifChartPath.text);
				initialPanel.SetActive(false);
				infoPanel.SetActive(true);
			}
			else
			{
				Debug.Log("不正な譜面");
				ShowDialog("譜面データに問題があるため読み込めませんでした。");
			}
		}else if(arg == "openChartFile_restricted")
		{

            // Opens the selected player chart. If its file does not exist yet, the info panel
            // starts with only the saved title and audio path.
            if (SaveDataManager.saveData.playerCharts.Count == 0)
			{
                return;
			}
            string chartPath = SaveDataManager.saveData.playerCharts[selectedChart].chartPath;
            ifChartPath.text = "";
			if (File.Exists(chartPath))
			{
                ifChartPath.text = chartPath;
				if (ValidateChartFile(chartPath))
				{
					LoadChartFile(chartPath);
                    initialPanel.SetActive(false);
                    infoPanel.SetActive(true);
                }
				else
				{
					Debug.Log("不正な譜面");
					ShowDialog("譜面データに問題があるため読み込めませんでした。");
				}
			}
			else
			{
                ifTitle.text = SaveDataManager.saveData.playerCharts[selectedChart].title;
                ifWav.text = SaveDataManager.saveData.playerCharts[selectedChart].wavPath;
                initialPanel.SetActive(false);
                infoPanel.SetActive(true);
                ifChartPath.text = "";
            }


		}
	}
    /// <summary>
    /// Reloads the current chart file specified by ifChartPath.text and updates the editor UI.
    /// </summary>
    public void ReLoadChartFile()
	{
		// Hides the current measure first. LoadChartFile replaces the measures, and the index is
		// then clamped back to 0 if the reloaded difficulty is shorter.
		if (ValidateChartFile(ifChartPath.text))
		{
			Clear_Markers(measures[difficulty][selectedMeasure]);
			selectedBeat = 0;
			LoadChartFile(ifChartPath.text);
			if(selectedMeasure >= measures[difficulty].Count)
			{
				selectedMeasure = 0;
			}
			UpdateMeasure(selectedMeasure);
		}
		else
		{
			Debug.Log("不正な譜面");
			ShowDialog("譜面データに問題があるため読み込めませんでした。");
		}
		
	}
    /// <summary>
    /// Validates if the chart file located at path is correct.
    /// </summary>
    /// <param name="path">Path to the chart file to validate.</param>
    /// <returns>True if the chart file is valid, false otherwise.</returns>
    public bool ValidateChartFile(string path)
	{
		// Parses the file exactly as LoadChartFile does, but into a discarded Chart and discarded
		// measures. Any exception during parsing returns false.
		if (path == "")
		{
			return false;
		}
		else if (!File.Exists(path))
		{
			return false;
		}
		else
		{
			Chart c = new Chart();

			StreamReader sr = new StreamReader(path);

			try
			{
				while (!sr.EndOfStream)
				{
					string text = sr.ReadLine();
					// A line containing "//" anywhere counts as a comment and is skipped as a
					// whole.
					while (text != null && text.Contains("//"))
					{
						text = sr.ReadLine();
					}
					if (text == null) { break; }
					string[] strings;

					// Only the text before the first ":" selects the field. WAVE uses the whole
					// remainder, so paths containing ":" are kept.
					strings = text.Split(':');

					switch (strings[0])
					{
						case "ID":
							c.songID = strings[1];
							break;
						case "TITLE":
							c.songTitle = strings[1];
							break;
						case "COMPOSE":
							c.composer = strings[1];
							break;
						case "CHARTEDIT":
							c.chartEditor = strings[1];
							break;
						case "ILLUST":
							c.illustrator = strings[1];
							break;
						case "BPM":
							c.bpm = float.Parse(strings[1], CultureInfo.InvariantCulture);
							break;
						case "OFFSET":
							c.offset = float.Parse(strings[1], CultureInfo.InvariantCulture);
							break;
						case "BEAT":
							c.beat = int.Parse(strings[1]);
							break;
						case "SONGVOL":
							c.songVol = float.Parse(strings[1], CultureInfo.InvariantCulture);
							break;
						case "WAVE":
							c.wav = text.Replace("WAVE:", "");
							break;
						case "DIFFICULTY":
							string[] ds = strings[1].Split(',');
							// A section whose name matches none of the three difficulties is not
							// entered, so its lines go through the outer switch and fall to
							// default.
							for (int j = 0; j < 3; j++)
							{
								if (ds[0] == strDifficulties[j])
								{
									float loadedBPM = c.bpm;
									int loadedBeat = c.beat;
									c.level[j] = int.Parse(ds[1]);
									float delay = 0;
									float speed = 1.0f;
									while (!sr.EndOfStream)
									{
										text = sr.ReadLine();
										while (text.Contains("//"))
										{
											text = sr.ReadLine();
										}
										if (text == "#END") { break; }
										if (text.Contains("#"))
										{
											if (text.Contains("#SCROLLTIME"))
											{
												// SCROLLTIME is stored as the inverse speed. For
												// example, "#SCROLLTIME 0.5" gives speed 2.
												speed = 1f / (float.Parse(text.Replace("#SCROLLTIME ", ""), CultureInfo.InvariantCulture));
											}
											else if (text.Contains("#SCROLLSPEED"))
											{
												speed = (float.Parse(text.Replace("#SCROLLSPEED ", ""), CultureInfo.InvariantCulture));
											}
											else if (text.Contains("#BEAT"))
											{
												loadedBeat = (int.Parse(text.Replace("#BEAT ", "")));
											}
											else if (text.Contains("#BPMCHANGE"))
											{
												loadedBPM = (float.Parse(text.Replace("#BPMCHANGE ", ""), CultureInfo.InvariantCulture));
											}
											else if (text.Contains("#DELAY"))
											{
												delay = (float.Parse(text.Replace("#DELAY ", ""), CultureInfo.InvariantCulture));
											}
										}
										else
										{
											Measure m = new Measure();
											m.beat = loadedBeat;
											m.bpm = loadedBPM;
											m.scrollSpeed = speed;
											m.delay = delay;

											if (text.Contains("{") && text.Contains("}"))
											{
												// Commas inside braces become ";" so that the split
												// on "," below only cuts between slots. For example,
												// "3{1,5}:2,0" becomes "3{1;5}:2,0".
												string[] extractedBrace = extract(text, "{}");

												for (int k = 0; k < extractedBrace.Length; k++)
												{
													text = text.Replace("{" + extractedBrace[k] + "}", "{" + extractedBrace[k].Replace(",", ";") + "}");
												}
											}

											string[] extractedNotes = text.Split(',');

											m.simulNotes.Clear();
											for (int k = 0; k < extractedNotes.Length; k++)
											{
												if (extractedNotes[k] == "0")
												{
													m.simulNotes.Add(new List<ChartNote>{
													new ChartNote
											{
											type = 0
											}
													});
												}
												else
												{

													string[] extractedStrippedNotes = extractedNotes[k].Split('&');
													List<ChartNote> chartNotes = new List<ChartNote>();
													for (int o = 0; o < extractedStrippedNotes.Length; o++)
													{
														ChartNote c2 = new ChartNote();

														// A type-3 note reads its length from the braces.
														// For example, "3{2.5}:1" gives type 3, gate 0 and
														// longBeat 2.5. Any other note has its brace
														// contents dropped.
														if (extractedStrippedNotes[o][0] == '3' && extractedStrippedNotes[o].Contains("{") && extractedStrippedNotes[o].Contains("}"))
														{
															string s = extract(extractedStrippedNotes[o], "{}")[0];
															float val = float.Parse(s, CultureInfo.InvariantCulture);
															extractedStrippedNotes[o] = extractedStrippedNotes[o].Replace("{" + s + "}", "");
															string[] chars = extractedStrippedNotes[o].Split(':');
															c2.type = int.Parse(chars[0]);
															c2.gate = (int.Parse(chars[1]) - 1);
															c2.longBeat = val;
														}
														else if (extractedStrippedNotes[o].Contains("{") && extractedStrippedNotes[o].Contains("}"))
														{
															string s = extract(extractedStrippedNotes[o], "{}")[0];
															extractedStrippedNotes[o] = extractedStrippedNotes[o].Replace("{" + s + "}", "");
															string[] chars = extractedStrippedNotes[o].Split(':');
															c2.type = int.Parse(chars[0]);
															c2.gate = (int.Parse(chars[1]) - 1);
														}
														else
														{
															string[] chars = extractedStrippedNotes[o].Split(':');
															c2.type = int.Parse(chars[0]);
															c2.gate = (int.Parse(chars[1]) - 1);
														}

														chartNotes.Add(c2);
													}
													m.simulNotes.Add(chartNotes);
												}

											}


											// A delay applies only to the next measure line.
											// Speed, BPM and beat carry on until changed.
											delay = 0;
										}
									}
									
								}
							}
							
							break;
						default:
							break;
					}
				}
				sr.Close();
			}
			catch
			{
				sr.Close();
				return false;
			}

			return true;
		}
	}
    /// <summary>
    /// Loads a chart file from the specified path and updates the editor UI accordingly.
    /// </summary>
    /// <param name="path">Path to the chart file to load.</param>
    public void LoadChartFile(string path)
	{
		// An empty path means the path in the chart-path field.
		if(path == "")
		{
			path = ifChartPath.text;
		}
		// All three difficulties are emptied before reading, so difficulties missing from the file
		// stay empty until the fill-in below.
		for (int d = 0; d < 3; d++)
        {
			measures[d].Clear();
		}
		StreamReader sr = new StreamReader(path);

		while (!sr.EndOfStream)
		{
			string text = sr.ReadLine();
			while (text != null && text.Contains("//"))
			{
				text = sr.ReadLine();
			}
			if (text == null) { break; }
			string[] strings;

			strings = text.Split(':');

			switch (strings[0])
			{
				case "ID":
					chart.songID = strings[1];
					break;
				case "TITLE":
					chart.songTitle = strings[1];
					break;
				case "COMPOSE":
					chart.composer = strings[1];
					break;
				case "CHARTEDIT":
					chart.chartEditor = strings[1];
					break;
				case "ILLUST":
					chart.illustrator = strings[1];
					break;
				case "BPM":
					chart.bpm = float.Parse(strings[1], CultureInfo.InvariantCulture);
					break;
				case "OFFSET":
					chart.offset = float.Parse(strings[1], CultureInfo.InvariantCulture);
					break;
				case "BEAT":
					chart.beat = int.Parse(strings[1]);
					break;
				case "SONGVOL":
					chart.songVol = float.Parse(strings[1], CultureInfo.InvariantCulture);
					break;
				case "WAVE":
					chart.wav = text.Replace("WAVE:", "");
					break;
				case "DIFFICULTY":
					string[] ds = strings[1].Split(',');
					for (int j = 0; j < 3; j++)
					{
						if (ds[0] == strDifficulties[j])
						{
							// Each section starts from the header's BPM and beat and speed 1, so
							// BPM and BEAT must come before DIFFICULTY in the file.
							bpm = chart.bpm;
							beat = chart.beat;
							speed = 1;
							chart.level[j] = int.Parse(ds[1]);

							float delay = 0;
							while (!sr.EndOfStream)
							{
								text = sr.ReadLine();
								while (text.Contains("//"))
								{
									text = sr.ReadLine();
								}
								if (text == "#END") { break; }
								if (text.Contains("#"))
								{

									if (text.Contains("#SCROLLTIME"))
									{
										speed = 1f / (float.Parse(text.Replace("#SCROLLTIME ", ""), CultureInfo.InvariantCulture));
									}
									else if (text.Contains("#SCROLLSPEED"))
									{
										speed = (float.Parse(text.Replace("#SCROLLSPEED ", ""), CultureInfo.InvariantCulture));
									}
									else if (text.Contains("#BEAT"))
									{
										beat = (int.Parse(text.Replace("#BEAT ", "")));
									}
									else if (text.Contains("#BPMCHANGE"))
									{
										bpm = (float.Parse(text.Replace("#BPMCHANGE ", ""), CultureInfo.InvariantCulture));
									}
									else if (text.Contains("#DELAY"))
									{
										delay = (float.Parse(text.Replace("#DELAY ", ""), CultureInfo.InvariantCulture));
									}

								}
								else
								{
									Measure m = new Measure();
									m.beat = beat;
									m.bpm = bpm;
									m.scrollSpeed = speed;
									m.delay = delay;

									if (text.Contains("{") && text.Contains("}"))
									{
										string[] extractedBrace = extract(text, "{}");

										for (int k = 0; k < extractedBrace.Length; k++)
										{
											text = text.Replace("{" + extractedBrace[k] + "}", "{" + extractedBrace[k].Replace(",", ";") + "}");
										}
									}

									string[] extractedNotes = text.Split(',');

									m.simulNotes.Clear();
									for (int k = 0; k < extractedNotes.Length; k++)
									{
										if (extractedNotes[k] == "0")
										{
											m.simulNotes.Add(new List<ChartNote>{
											new ChartNote
											{
											type = 0
											}
											});
										}
										else
										{

											string[] extractedStrippedNotes = extractedNotes[k].Split('&');
											List<ChartNote> chartNotes = new List<ChartNote>();
											for (int o = 0; o < extractedStrippedNotes.Length; o++)
											{
												ChartNote c = new ChartNote();
												if (extractedStrippedNotes[o][0] == '3' && extractedStrippedNotes[o].Contains("{") && extractedStrippedNotes[o].Contains("}"))
												{
													string s = extract(extractedStrippedNotes[o], "{}")[0];
													float val = float.Parse(s, CultureInfo.InvariantCulture);
													extractedStrippedNotes[o] = extractedStrippedNotes[o].Replace("{" + s + "}", "");
													string[] chars = extractedStrippedNotes[o].Split(':');
													c.type = int.Parse(chars[0]);
													// convertGate swaps the two halves, undoing the lane
													// mapping in Measure.ToString. For example, lane 1
													// becomes gate convertGate(0) = 4, which saves again
													// as lane 1.
													c.gate = convertGate(int.Parse(chars[1]) - 1);
													c.longBeat = val;
												}
												else if (extractedStrippedNotes[o].Contains("{") && extractedStrippedNotes[o].Contains("}"))
												{
													// Brace data on non-long notes is dropped. A dialog
													// warns that saving will lose it.
													string s = extract(extractedStrippedNotes[o], "{}")[0];
													extractedStrippedNotes[o] = extractedStrippedNotes[o].Replace("{" + s + "}", "");
													string[] chars = extractedStrippedNotes[o].Split(':');
													c.type = int.Parse(chars[0]);
													c.gate = convertGate(int.Parse(chars[1]) - 1);

													Debug.Log("動き指定は利用できません");
													ShowDialog("動き指定は利用できません。保存した場合、動き指定の情報は失われます。");
												}
												else
												{
													string[] chars = extractedStrippedNotes[o].Split(':');
													c.type = int.Parse(chars[0]);
													c.gate = convertGate(int.Parse(chars[1]) - 1);
												}

												chartNotes.Add(c);
											}
											
											m.simulNotes.Add(chartNotes);

										}

									}
										
									measures[j].Add(m);

									delay = 0;

								}
							}

						}
					}
					break;
				default:
					break;
			}
		}
		sr.Close();

		// In restricted mode the audio path comes from the player-chart record whose chartPath
		// matches, and that record also becomes the selected chart.
		if(restricted_mode)
		{
            selectedChart = SaveDataManager.saveData.playerCharts.FindIndex(c => c.chartPath == path);
            chart.wav = SaveDataManager.saveData.playerCharts[selectedChart].wavPath;
        }

		// Difficulties the file did not contain get one empty measure with the song's BPM and
		// beat, keeping measures[d][0] valid.
		for(int d = 0; d < 3; d++)
        {
			if (measures[d].Count == 0)
			{
				measures[d].Add(new Measure { bpm = chart.bpm, beat = chart.beat, scrollSpeed =1 });
			}
		}

		//initialize times
		foreach(List<Measure> l in measures)
		{
			l[0].time = 0;
			for (int i = 0; i < l.Count - 1; i++)
			{
				l[i + 1].time = l[i].time + 60 / l[i].bpm * l[i].beat + l[i + 1].delay;
			}
		}

		ifID.text = chart.songID;
		ifTitle.text = chart.songTitle;
		ifCompose.text = chart.composer;
		ifIllust.text = chart.illustrator;
		ifEdit.text = chart.chartEditor;
		ifBPM_InfoPanel.text = chart.bpm.ToString();
		ifVol.text = chart.songVol.ToString();
		ifOffset.text = chart.offset.ToString();
		ifBeat_InfoPanel.text = chart.beat.ToString();
		ifWav.text = chart.wav;

		// Creates markers for every loaded note in every difficulty, but hidden. ReDraw shows only
		// those of the measure on screen.
		foreach (List<Measure> l2 in measures)
		{
			foreach(Measure m in l2)
			{
				for(int k = 0; k < m.simulNotes.Count; k++)
				{
					for(int l = 0; l < m.simulNotes[k].Count; l++)
					{
						if (m.simulNotes[k][l].type != 0)
						{
							m.simulNotes[k][l].noteMarker = Instantiate(Markers[m.simulNotes[k][l].type - 1], new Vector3(-9.1f + 19f * k / m.simulNotes.Count, 4.78f - 8.33f * m.simulNotes[k][l].gate / 7f, 0), Quaternion.Euler(0, 0, 0));
							m.simulNotes[k][l].noteMarker.SetActive(false);
						}
					}
				}
			}
		}


		Notify(path + "を読み込みました。");
    }
    /// <summary>
    /// Checks whether this chart file is in upload-ready state.
    /// </summary>
    /// <returns>True if valid for upload, false otherwise.</returns>
    public bool uploadCheck()
    {
        // A chart is ready only when NORMAL (index 1) has content. Only a single measure that
        // encodes as "0" fails.
        bool result = true;
        if (measures[1].Count == 1 && measures[1][0].ToString() == "0")
        {
            result = false;
        }

        return result;
    }
    /// <summary>
    /// Swaps the two lane halves of a gate number read from a file.
    /// </summary>
    private int convertGate(int gate)
	{
		// Swaps gates 0-3 with 4-7: 0 becomes 4 and 7 becomes 3. Applying it twice gives back the
		// original gate.
		int num = 0;
		if(gate < 4)
		{
			num = gate + 4;
		}
		else
		{
			num = gate - 4;
		}
		return num;
    }
    /// <summary>
    /// Loads the BGM, plays it from the selected measure and follows the beats until it stops.
    /// </summary>
    private IEnumerator PlayBGM(string path)
    {
        // Editing pauses and the front panel covers the UI until playback ends.
        editMode = false;
        frontPanel.SetActive(true);
        // Caches the marker controllers used below for the note shake effect.
        foreach (Measure m in measures[difficulty])
        {
            foreach (List<ChartNote> n in m.simulNotes)
            {
                foreach (ChartNote c in n)
                {
                    //ノーツあり
                    if (c.noteMarker != null && c.noteMarkerController == null)
                    {
                        c.noteMarkerController = c.noteMarker.GetComponent<NoteMarkerController>();
                    }
                }
            }
        }
        int startMeasure = selectedMeasure;
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file:///" + Path.GetFullPath(path), AudioType.MPEG))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(www.error);
                ShowDialog(www.error);
            }
            else
            {
                bgm.clip = DownloadHandlerAudioClip.GetContent(www);
            }
        }

        UpdateBeat(0);
        // waittime is the song position of the selected measure's start. bgmStart is the DSP time
        // at which the song would be at position 0.
        float waittime = measures[difficulty][selectedMeasure].time - chart.offset;
        double bgmStart = AudioSettings.dspTime - (waittime);
        // A measure starting before the audio (negative waittime) delays playback by that amount
        // on the DSP clock. Otherwise the clip seeks to that position and starts now.
        if (waittime < 0)
        {
            bgm.time = 0;
            bgm.PlayScheduled(bgmStart);
        }
        else
        {
            bgm.time = (waittime);
            bgm.Play();
        }
        // Converts the 0-100 volume to Unity's 0-1 range: 80 gives 0.8.
        bgm.volume = chart.songVol / 100;
        // Notes in the first slot are sounded at once, because the loop below only advances to
        // slot 1 and later.
        if (measures[difficulty][selectedMeasure].simulNotes[0][0].type != 0)
        {
            se.Play();
            foreach (ChartNote c in measures[difficulty][selectedMeasure].simulNotes[0])
            {
                StartCoroutine(c.noteMarkerController.shake());
            }
        }

        bgmPlay_prev = false;

        while (true)
        {
            // Stops once the audio was playing and then stopped. bgmPlay_prev keeps a scheduled
            // start that has not begun yet from ending the loop.
            if (bgmPlay_prev && !bgm.isPlaying)
            {
                break;
            }
            bgmPlay_prev = bgm.isPlaying;
            // Seconds since the selected measure began. For example, starting at a measure at 4 s,
            // then 2.5 s later after moving on to the next measure at 6 s: 2.5 - 2 = 0.5.
            float currentTime = Convert.ToSingle(AudioSettings.dspTime) - Convert.ToSingle(bgmStart) - (measures[difficulty][selectedMeasure].time - chart.offset);
            for (int i = 0; i < measures[difficulty][selectedMeasure].simulNotes.Count; i++)
			{
                // Slot i begins at i times the measure length divided by the slot count. At 120
                // BPM, beat 4 and 4 slots, slots begin at 0, 0.5, 1 and 1.5 s. The selection moves
                // one slot per pass.
                if (currentTime >= (i * (60 / measures[difficulty][selectedMeasure].bpm * measures[difficulty][selectedMeasure].beat) / measures[difficulty][selectedMeasure].simulNotes.Count))
                {
                    if (selectedBeat < i)
                        {
                        UpdateBeat(selectedBeat + 1);
                        tBeat.text = string.Format("{0}/{1}", selectedBeat + 1, lpb);
                        if (measures[difficulty][selectedMeasure].simulNotes[i][0].type != 0) // もし今処理する拍に音符があったら
					    {
                            se.Play();
                            foreach (ChartNote c in measures[difficulty][selectedMeasure].simulNotes[i])
                            {
                                StartCoroutine(c.noteMarkerController.shake());
                            }
                        }
                    }
                }
            }
			
			
			//小節の終わり
            if (currentTime >= 60 / measures[difficulty][selectedMeasure].bpm * measures[difficulty][selectedMeasure].beat)
            {
                if (selectedBeat == measures[difficulty][selectedMeasure].simulNotes.Count - 1)
                {
                    if (selectedMeasure < measures[difficulty].Count - 1)
                    {
                        lpb = measures[difficulty][selectedMeasure + 1].simulNotes.Count;
                        ifLPB.text = lpb.ToString();
                        Clear_Markers(measures[difficulty][selectedMeasure]);
                        selectedMeasure += 1;
                        ReDraw(measures[difficulty][selectedMeasure]);
                        tMeasure.text = string.Format("{0}小節目(全{1}小節)", selectedMeasure + 1, measures[difficulty].Count);
                    }
                    else
                    {
                        bgm.Stop();
                    }
                }
                // Sounds the first slot of the measure now shown, which the per-slot loop does not
                // cover.
                if (measures[difficulty][selectedMeasure].simulNotes[0][0].type != 0)
                {
                    se.Play();
                    foreach (ChartNote c in measures[difficulty][selectedMeasure].simulNotes[0])
                    {
						if (c.noteMarker != null)
						{
							StartCoroutine(c.noteMarkerController.shake());
						}
                        
                    }
                }

            }

            // Space stops the audio, and the check above ends the loop on the next frame.
            if (Input.GetKeyDown(KeyCode.Space))
            {
                bgm.Stop();
            }
            yield return null;
        }

        // Returns to the measure where playback began and resumes editing.
        UpdateMeasure(startMeasure);
        UpdateBeat(0);
        editMode = true;
        frontPanel.SetActive(false);

    }
    /// <summary>
    /// Reloads the editor scene.
    /// </summary>
    public void ReloadScene()
	{
		// Reloads the scene that matches the current mode, which resets all editor state.
		if (restricted_mode)
		{
            SceneManager.LoadScene("ChartMakerScene_restricted");
        }
        else
        {
            SceneManager.LoadScene("ChartMakerScene");
        }
    }
    /// <summary>
    /// Show a dialog panel with specified text.
    /// </summary>
    /// <param name="text">Text to display in the dialog panel.</param>
    public void ShowDialog(string text)
    {
        // The dialog pauses editing until CloseDialog turns it back on.
        editMode = false;
        dialogPanel.SetActive(true);
        tDialog.text = text;
    }
    /// <summary>
    /// Close the dialog panel.
    /// </summary>
    public void CloseDialog()
    {
        dialogPanel.SetActive(false);
        editMode = true;
    }
    /// <summary>
    /// Shows a brief notification text with the given text.
    /// </summary>
    /// <param name="text">Text to display in the notification.</param>
    private void Notify(string text)
	{
		tInfo.text = text;
	}
    /// <summary>
    /// Extract substrings enclosed within specific symbols in a string.
    /// </summary>
    /// <param name="str">The string to extract from.</param>
    /// <param name="symbol">Symbol pair to extract.</param>
    /// <returns>Extracted substrings as an array.</returns>
    private string[] extract(string str, string symbol)
    {
        // Returns the text between each opening symbol and the next closing symbol. For example,
        // extract("3{2}:1&3{4}:2", "{}") gives ["2", "4"]. An opening symbol with no closing one
        // adds nothing.
        if (symbol.Length != 2)
        {
            return new string[] { "" };
        }
        List<string> result = new List<string>();
        for (int i = 0; i < str.Length; i++)
        {
            if (str[i] == symbol[0])
            {
                // i follows j through the copied characters, so the outer loop carries on after
                // the closing symbol.
                i += 1;
                string b = "";
                for (int j = i; j < str.Length; j++)
                {
                    if (str[j] == symbol[1])
                    {
                        result.Add(b);
                        break;
                    }
                    else
                    {
                        b += str[j];
                        i += 1;
                    }
                }
            }
        }
        return result.ToArray();
    }
    /// <summary>
    /// Saves the chart and opens the file with its default application.
    /// </summary>
    public void OpenChartFile()
    {
        // Saves first, then opens the file through the operating system's default handler for its
        // type.
        MakeChart();
        System.Diagnostics.Process.Start(ifChartPath.text);
    }
    /// <summary>
    /// Change scene to appropriate menu.
    /// </summary>
    public void BackToHome()
	{
        // Restricted mode returns to the game's home scene. Otherwise it returns to the editor's
        // own home scene.
        if (restricted_mode)
        {
            SceneManager.LoadScene("HomeScene");
        }
        else
        {
            SceneManager.LoadScene("ChartMaker_Home");

        }

    }
    /// <summary>
    /// Open the online help page.
    /// </summary>
    public void Help()
    {
        // Opens the help page in the system's default browser.
        Application.OpenURL("https://help.example/chart-editor#help");
    }

    /// <summary>
    /// Perform a test play of the current chart in the game.
    /// </summary>
    public void TestPlay()
    {
		// Saves before leaving, because the game scene reads the chart from chart.chartFile.
		MakeChart();
		chart.chartFile = ifChartPath.text;
        // The ID is replaced after saving, so the saved file keeps its own ID.
        chart.songID = "players_chart";
        GameData.debugMode = true;
        // Makes Start reload this chart, difficulty and measure when the editor scene loads again.
        GameData.editMode = true;
        GameData.testPlay = false;
        GameData.startMeasure = selectedMeasure;
        // The test starts at the selected measure's start time.
        GameData.bgmStartTime = measures[difficulty][selectedMeasure].time;
        GameData.chart = chart;
        GameData.difficulty = strDifficulties[difficulty];
        SceneManager.LoadScene("GameScene3D");
    }
}
