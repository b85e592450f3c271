/*
 * Drives the song-select screen: thirteen recycled plates scroll through the chart list around a
 * fixed centre slot, and a detail area shows the jacket, title, composer, chart editor and score
 * of the selected chart. Plate i sits at slot (i + plateRotate) % 13, so a scroll only changes
 * plateRotate, refills the one plate that wraps round with its new chart, and eases the others
 * toward their new slots. Init must finish first because it caches every child component the other
 * methods index into. Jump, ScrolltoNext and UpdateDificulty read and change manager.selectedChart
 * and manager.selectedDifficulty, and a scroll coroutine clears busy when it will accept new
 * input.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SS_UImanager : MonoBehaviour
{
    /// <summary>
    /// Starts true so input is refused until Init has cached the plates. The scroll coroutines set
    /// it while they rotate the carousel.
    /// </summary>
    public bool busy = true;

    private List<GameObject> songPlates = new List<GameObject>();
    /// <summary>
    /// These per-plate arrays are indexed by plate number, the order of the scene objects, not by
    /// on-screen slot.
    /// </summary>
    private TMP_Text[] song_title_txt = new TMP_Text[13];
    private TMP_Text[] author_txt = new TMP_Text[13];
    private GameObject[] song_title_obj = new GameObject[13];
    private GameObject[] author_obj = new GameObject[13];
    private Renderer[] songPlate_rnd = new Renderer[13];
    private GameObject[] plate_btn = new GameObject[13];
    private SpriteRenderer[] level_back_sr = new SpriteRenderer[13];
    private TMP_Text[] level_txt = new TMP_Text[13];
    /// <summary>
    /// Second index is the difficulty (0 EASY, 1 NORMAL, 2 HARD), matching the difficulties array.
    /// </summary>
    private SpriteRenderer[,] resultMarker = new SpriteRenderer[13, 3];

    /// <summary>
    /// Indexed by slot. Slot 0 is the top, slot 6 is the centre (selected) and slot 12 is the
    /// bottom.
    /// </summary>
    private Vector3[] platePos = new Vector3[13];
    private Vector3[] plateScale = new Vector3[13];

    private string[] difficulties = { "EASY", "NORMAL", "HARD" };
    public SongSelectionManager manager;

    public Image Jacket_image;
    public GameObject jacket_light_obj;
    public TMP_Text dt_title;
    public TMP_Text dt_author;
    public TMP_Text dt_chartEdit;
    public TMP_Text dt_score;
    private SpriteRenderer jacket_light;

    public GameObject easy_btn;
    public GameObject normal_btn;
    public GameObject hard_btn;
    private Image easy_btn_sr;
    private Image normal_btn_sr;
    private Image hard_btn_sr;
    private GameObject easy_light;
    private GameObject normal_light;
    private GameObject hard_light;


    private Coroutine playBGM;

    /// <summary>
    /// Rotation offset from plate number to slot, always kept in 0..12. The plate in the centre
    /// slot is mod(6 - plateRotate, 13).
    /// </summary>
    private int plateRotate = 0;

    private bool showDetail = false;
    public Slider scrollSensitivity_sl;
    public GameObject SettingPanel;

    /// <summary>
    /// Runs with plateRotate still 0, so plate i starts in slot i and shows the chart at offset i -
    /// 6 from the selected one.
    /// </summary>
    public IEnumerator Init()
    {
        for (int i = 0; i < 13; i++)
        {
            // Binds plate i to the scene object named "song_plate (i)". If a name is missing, Find
            // returns null and the Find calls in the next loop throw.
            songPlates.Add(GameObject.Find(string.Format("song_plate ({0})", i)));
            // Slots step about 55.58 units downward from y = 335, so slot 12 lands near y = -332.
            platePos[i] = new Vector3(  -216.0f,
                                    -55.5833325f * i + 335.0f,
                                    0);
        }

        for (int i = 0; i < 13; i++)
        {
            song_title_obj[i] = songPlates[i].transform.Find("song_title").gameObject;
            author_obj[i] = songPlates[i].transform.Find("author").gameObject;
            song_title_txt[i] = song_title_obj[i].GetComponent<TMP_Text>();
            author_txt[i] = author_obj[i].GetComponent<TMP_Text>();
            songPlate_rnd[i] = songPlates[i].GetComponent<Renderer>();

            plate_btn[i] = songPlates[i].transform.Find("Button").gameObject;
            // Copies the loop index so each listener captures its own plate number. Capturing i
            // would make every button pass the final value, 13.
            int num = i;
            plate_btn[i].GetComponent<Button>().onClick.AddListener(() => manager._Jump(num));

            level_back_sr[i] = songPlates[i].transform.Find("level_back").GetComponent<SpriteRenderer>();
            level_txt[i] = songPlates[i].transform.Find("level").GetComponent<TMP_Text>();

            resultMarker[i, 0] = songPlates[i].transform.Find("result_easy").GetComponent<SpriteRenderer>();
            resultMarker[i, 1] = songPlates[i].transform.Find("result_normal").GetComponent<SpriteRenderer>();
            resultMarker[i, 2] = songPlates[i].transform.Find("result_hard").GetComponent<SpriteRenderer>();
        }

        jacket_light = jacket_light_obj.GetComponent<SpriteRenderer>();

        easy_btn_sr = easy_btn.GetComponent<Image>();
        normal_btn_sr = normal_btn.GetComponent<Image>();
        hard_btn_sr = hard_btn.GetComponent<Image>();

        easy_light = easy_btn.transform.Find("circle_backlight").gameObject;
        normal_light = normal_btn.transform.Find("circle_backlight").gameObject;
        hard_light = hard_btn.transform.Find("circle_backlight").gameObject;


        // Places every plate on its current slot before any chart data is shown.
        for(int i = 0; i < 13; i++)
        {
            int transNum = (i + plateRotate)%13;
            songPlates[i].transform.position = World2Rect(platePos[transNum]);
        }

        for(int i = 0; i < 13; i++)
        {
            // mod wraps the chart index. With 20 charts and selectedChart 2, plate 0 shows chart
            // 16.
            UpdatePanel(i, mod(manager.selectedChart + i - 6, manager.charts.Count));
            songPlate_rnd[i].material.color = new Color32(50, 50, 50, 255);
        }
        // Index 6 is the centre plate only because plateRotate is 0 here. The title and author
        // lines use the general form.
        songPlate_rnd[6].material.color = Color.white;
        song_title_txt[mod(6-plateRotate, 13)].color = Color.black;
        author_txt[mod(6-plateRotate, 13)].color = Color.black;



        DisplayImage(manager.charts[manager.selectedChart].jacketPath);
        dt_title.text = manager.charts[manager.selectedChart].songTitle;
        dt_author.text = manager.charts[manager.selectedChart].composer;
        dt_chartEdit.text = "chart edit: " + manager.charts[manager.selectedChart].chartEditor;

        // GetScore's -1 is shown as 0.
        int score = SaveDataManager.GetScore(manager.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
            score = 0;
        dt_score.text = "score: " + score.ToString();

        UpdateDificulty(difficulties[manager.selectedDifficulty]);

        // Short pause before input is allowed and the preview audio starts.
        yield return new WaitForSeconds(0.15f);

        busy = false;
        playBGM = StartCoroutine(manager.PlayBGM(manager.charts[manager.selectedChart].wav));

    }

    void Hoge(){}

    /// <summary>
    /// Rotates the carousel one slot at a time until the clicked plate is in the centre. It moves
    /// selectedChart with each step and only then refreshes the detail text and starts the audio.
    /// </summary>
    public IEnumerator Jump(int num)
    {
        // Clicking the plate already in the centre does nothing and leaves busy unchanged.
        if(num == mod(6 - plateRotate, 13)){
            yield break;
        }
     

        busy = true;
        yield return null;
        // Signed slot distance from the centre, in -6..6. With plateRotate 0 and num 9, move is 3,
        // so the jacket of the chart three ahead is shown at once.
        int move = mod(plateRotate + num - 6, 13);
        if (move > 6)
            move -= 13;

        DisplayImage(manager.charts[mod(manager.selectedChart + move, manager.charts.Count)].jacketPath);

        // これから一番サイズを大きくするプレート
        songPlate_rnd[num].material.color = Color.white;
        song_title_txt[num].color = Color.black;
        author_txt[num].color = Color.black;

        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = new Color32(50, 50, 50, 255);
        song_title_txt[mod(6-plateRotate, 13)].color = Color.white;
        author_txt[mod(6 - plateRotate, 13)].color = Color.white;

        // True when the clicked plate lies below the centre. With plateRotate 0 and num 9, mod(-3,
        // 13) = 10 > 6, so the list steps forward.
        bool next = mod(6 - plateRotate - num, 13) > 6;




        // Each forward step lowers plateRotate by one, moving the centre plate number up by one:
        // 6, 7, 8, 9 in the example above.
        while(mod(6 - plateRotate, 13) != num)
        {
            


            for (int i = 0; i < 13; i++)
            {
                // Snaps all plates to their exact slots so the previous step's easing leaves no
                // drift.
                int transNum = (i + plateRotate) % 13;
                songPlates[i].transform.position = World2Rect(platePos[transNum]);
            }

            if(next)
            {
                manager.selectedChart = mod(manager.selectedChart + 1, manager.charts.Count);
                int next_num = mod(manager.selectedChart + 6, manager.charts.Count);
                // The plate now in slot 0 will wrap to slot 12 once plateRotate drops, so it is
                // given the chart six places after the new selection.
                UpdatePanel(mod(-plateRotate, 13), next_num);
                plateRotate = mod(plateRotate - 1, 13);
            }
            else
            {
                manager.selectedChart = mod(manager.selectedChart -1, manager.charts.Count);
                int next_num = mod(manager.selectedChart - 6, manager.charts.Count);
                // Mirror case: the slot-12 plate wraps to slot 0 and gets the chart six places
                // before the selection.
                UpdatePanel(mod(12 - plateRotate, 13), next_num);
                plateRotate = mod(plateRotate + 1, 13);
            }

            // p1 and p2 are the plates now in the top and bottom slots. They are snapped directly
            // and skipped by the easing loop, so a wrapping plate jumps rather than slides across
            // the list.
            int p1 = mod(-plateRotate, 13), p2 = mod(12 - plateRotate, 13);

            songPlates[p1].transform.position = World2Rect(platePos[mod(p1 + plateRotate, 13)]);
            songPlates[p2].transform.position = World2Rect(platePos[mod(p2 + plateRotate, 13)]);

            // Ten frames of exponential easing per step. Each frame covers 20 * deltaTime of the
            // remaining distance, about a third at 60 fps.
            for (int u = 0; u < 10; u++)
            {
                for (int i = 0; i < 13; i++)
                {
                    if (i == mod(-plateRotate, 13) || i == mod(12 - plateRotate, 13))
                        continue;
                    int transNum = mod(i + plateRotate, 13);
                    songPlates[i].transform.position += (World2Rect(platePos[transNum]) - songPlates[i].transform.position) * 20.0f * Time.deltaTime;
                }
                yield return null;
            }

            // Final snap, because easing alone never quite reaches the target.
            for (int i = 0; i < 13; i++)
            {
                int transNum = mod(i + plateRotate, 13);
                songPlates[i].transform.position = World2Rect(platePos[transNum]);
            }

        }

        dt_title.text = manager.charts[manager.selectedChart].songTitle;
        dt_author.text = manager.charts[manager.selectedChart].composer;
        dt_chartEdit.text = "chart edit: " + manager.charts[manager.selectedChart].chartEditor;

        int score = SaveDataManager.GetScore(manager.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
            score = 0;
        dt_score.text = "score: " + score.ToString();

        yield return new WaitForSeconds(0.15f);

        playBGM = StartCoroutine(manager.PlayBGM(manager.charts[manager.selectedChart].wav));


        busy = false;
    }

    /// <summary>
    /// Shifts the carousel by exactly one slot. It uses manager.selectedChart as it is on entry
    /// and, unlike Jump, does not change it. busy is cleared part way through so another scroll can
    /// begin while this one is still easing.
    /// </summary>
    public IEnumerator ScrolltoNext(bool next)
    {
        busy = true;
        yield return null;

        // Snaps every plate first, which finishes any scroll whose easing was interrupted by this
        // call.
        for (int i = 0; i < 13; i++)
        {
            int transNum = (i + plateRotate) % 13;
            songPlates[i].transform.position = World2Rect(platePos[transNum]);
        }

        // Dims the outgoing centre plate before plateRotate changes which plate is central.
        songPlate_rnd[mod(6-plateRotate, 13)].material.color = new Color32(50, 50, 50, 255);
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.white;
        author_txt[mod(6 - plateRotate, 13)].color = Color.white;

        if (next)
        {
            // The refill uses the same wrap rule as the forward step in Jump.
            int next_num = mod(manager.selectedChart + 6, manager.charts.Count);
            UpdatePanel(mod(-plateRotate, 13), next_num);
            plateRotate = mod(plateRotate - 1, 13);
        }
        else
        {
            int next_num = mod(manager.selectedChart - 6, manager.charts.Count);
            UpdatePanel(mod(12 - plateRotate, 13), next_num);
            plateRotate = mod(plateRotate + 1, 13);
        }

        int p1 = mod(-plateRotate, 13), p2 = mod(12 - plateRotate, 13);

        songPlates[p1].transform.position = World2Rect(platePos[mod(p1 + plateRotate, 13)]);
        songPlates[p2].transform.position = World2Rect(platePos[mod(p2 + plateRotate, 13)]);

        // Input is re-enabled here, before the animation and detail refresh, so fast scrolling is
        // not blocked for the 150 easing frames.
        busy = false;

        // The wait of one frame lets the new plateRotate take effect before the new centre plate
        // is highlighted.
        yield return null;
        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = Color.white;
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.black;
        author_txt[mod(6 - plateRotate, 13)].color = Color.black;

        DisplayImage(manager.charts[manager.selectedChart].jacketPath);
        dt_title.text = manager.charts[manager.selectedChart].songTitle;
        dt_author.text = manager.charts[manager.selectedChart].composer;
        dt_chartEdit.text = "chart edit: " + manager.charts[manager.selectedChart].chartEditor;

        int score = SaveDataManager.GetScore(manager.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
            score = 0;
        dt_score.text = "score: " + score.ToString();

        // Much longer easing than Jump (150 frames). A later scroll cuts it short through the snap
        // at the top of that call.
        for (int u = 0; u < 150; u++)
        {
            for (int i = 0; i < 13; i++)
            {
                if (i == mod(-plateRotate, 13) || i == mod(12 - plateRotate, 13))
                    continue;
                int transNum = mod(i + plateRotate, 13);
                songPlates[i].transform.position += (World2Rect(platePos[transNum]) - songPlates[i].transform.position) * 20.0f * Time.deltaTime;
            }
            yield return null;
        }

        for (int i = 0; i < 13; i++)
        {
            int transNum = mod(i + plateRotate, 13);
            songPlates[i].transform.position = World2Rect(platePos[transNum]);
        }

        yield return new WaitForSeconds(0.15f);
        // Stops the previous preview coroutine so only the latest one keeps running.
        if(playBGM != null)
            StopCoroutine(playBGM);
        playBGM = StartCoroutine(manager.PlayBGM(manager.charts[manager.selectedChart].wav));

    }

    private void Start()
    {
    }

    private void Update()
    {
        
    }

    /// <summary>
    /// Loads the jacket file into the detail image and tints jacket_light with a brightened average
    /// colour of the image. If the file is missing, the image is cleared and the tint is left as it
    /// was.
    /// </summary>
    void DisplayImage(string path)
    {
        if (!System.IO.File.Exists(path))
        {
            Jacket_image.sprite = null;
            return;
        }

        System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        System.IO.BinaryReader bin = new System.IO.BinaryReader(fs);
        byte[] bytes = bin.ReadBytes((int)bin.BaseStream.Length);
        bin.Close();

        // Reads two 4-byte big-endian integers from byte 16 as width and height. LoadImage then
        // resizes the texture to the decoded image anyway.
        int readPos = 16;
        int width = 0;
        for (int i = 0; i < 4; i++)
            width = width * 256 + bytes[readPos++];
        int height = 0;
        for (int i = 0; i < 4; i++)
            height = height * 256 + bytes[readPos++];

        Texture2D tex = new Texture2D(width, height);
        tex.LoadImage(bytes);

        Sprite sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
        //前のジャケットを破棄
        if (Jacket_image.sprite != null)
        {
            // Destroys the old texture and sprite explicitly, because Unity does not free
            // runtime-created assets when the reference is replaced.
            Destroy(Jacket_image.sprite.texture);
            Destroy(Jacket_image.sprite);
        }
        Jacket_image.sprite = sp;

        // Averages every 50th pixel to keep the cost low on large images.
        Color32[] pixels = tex.GetPixels32();
        int len = pixels.Length;
        float rt = 0, gt = 0, bt = 0;
        int c = 0;
        for(int i = 0; i < len; i += 50)
        {
            c += 1;
            rt += pixels[i].r;
            gt += pixels[i].g;
            bt += pixels[i].b;
        }
        int ra = (int)(rt / c);
        int ga = (int)(gt / c);
        int ba = (int)(bt / c);

        // t becomes 255 minus the largest channel, so adding it lifts that channel to exactly 255
        // without overflow. The average (100, 150, 200) gives t = 55 and the tint (155, 205, 255).
        int t = 255;
        if (255 - ra <= t) t = 255 - ra;
        if (255 - ga <= t) t = 255 - ga;
        if (255 - ba <= t) t = 255 - ba;

        ra += t;
        ga += t;
        ba += t;

        // Alpha 50 of 255 keeps the glow faint.
        jacket_light.color = new Color32((byte)ra, (byte)ga, (byte)ba, 50);

    }

    /// <summary>
    /// Writes one chart's title, composer and current-difficulty level onto plate panelNum, and
    /// colours its three result markers from the saved results.
    /// </summary>
    void UpdatePanel(int panelNum, int chart)
    {
        song_title_txt[panelNum].text = manager.charts[chart].songTitle;
        author_txt[panelNum].text = manager.charts[chart].composer;
        level_txt[panelNum].text = manager.charts[chart].level[manager.selectedDifficulty].ToString();

        for(int i = 0; i < 3; i++)
        {
            // Every difficulty is checked, not only the selected one. Any result other than the
            // three named is shown grey.
            string s = SaveDataManager.GetResult(manager.charts[chart].songID, difficulties[i]);
            if (s == "CLEAR")
                resultMarker[panelNum, i].color = new Color32(0, 168, 255, 255);
            else if (s == "FULL_COMBO")
                resultMarker[panelNum, i].color = new Color32(5, 188, 0, 255);
            else if (s == "ALL_PERFECT")
                resultMarker[panelNum, i].color = new Color32(190, 44, 0, 255);
            else
                resultMarker[panelNum, i].color = Color.gray;
        }
    }

    /// <summary>
    /// Any string other than the three names leaves selectedDifficulty as it was, but the score and
    /// every plate's level and colour are still refreshed.
    /// </summary>
    public void  UpdateDificulty(string difficulty)
    {
        if(difficulty == "EASY")
        {
            manager.selectedDifficulty = 0;
            easy_btn_sr.color = new Color32(0, 168, 255, 255);
            normal_btn_sr.color = Color.gray;
            hard_btn_sr.color = Color.gray;
            easy_light.SetActive(true);
            normal_light.SetActive(false);
            hard_light.SetActive(false);
        }
        else if(difficulty == "NORMAL")
        {
            manager.selectedDifficulty = 1;
            easy_btn_sr.color = Color.gray;
            normal_btn_sr.color = new Color32(5, 188, 0, 255);
            hard_btn_sr.color = Color.gray;
            easy_light.SetActive(false);
            normal_light.SetActive(true);
            hard_light.SetActive(false);
        }
        else if(difficulty == "HARD")
        {
            manager.selectedDifficulty = 2;
            easy_btn_sr.color = Color.gray;
            normal_btn_sr.color = Color.gray;
            hard_btn_sr.color = new Color32(190, 44, 0, 255);
            easy_light.SetActive(false);
            normal_light.SetActive(false);
            hard_light.SetActive(true);
        }

        int score = SaveDataManager.GetScore(manager.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
            score = 0;
        dt_score.text = "score: " + score.ToString();

        for (int i = 0; i < 13; i++)
        {
            // Same signed slot offset as in Jump, so each plate shows the level of the chart it
            // currently displays.
            int move = mod(plateRotate + i - 6, 13);
            if (move > 6)
                move -= 13;

            level_txt[i].text = manager.charts[mod(manager.selectedChart + move, manager.charts.Count)].level[manager.selectedDifficulty].ToString();

            if(manager.selectedDifficulty == 0)
                level_back_sr[i].color = new Color32(0, 91, 149, 255);
            else if(manager.selectedDifficulty == 1)
                level_back_sr[i].color = new Color32(4, 118, 0, 255);
            else if (manager.selectedDifficulty == 2)
                level_back_sr[i].color = new Color32(190, 44, 0, 255);
        }
    }

    public void OpenSettingPanel(bool open)
    {
        if(open)
        {
            SettingPanel.SetActive(true);
        }
        else
        {
            // The value is stored only when the panel closes, inverted: a slider at 0.3 gives a
            // sensitivity of 0.7.
            manager.scrollSensitivity = 1 - scrollSensitivity_sl.value;
            SettingPanel.SetActive(false);
        }
    }

    Vector3 World2Rect(Vector3 v3)
    {
        // Scales layout units down by 52 and raises y by one world unit.
        return new Vector3(v3.x / 52.0f, v3.y / 52.0f + 1, v3.z / 52.0f);
    }

    /// <summary>
    /// Non-negative modulo. Negative a is lifted by whole multiples of m, so mod(-3, 13) is 10. m
    /// must be positive.
    /// </summary>
    int mod(int a, int m)
    {
        int answer = 0;
        while (a < 0)
        {
            a += m;
        }
        answer = a % m;
        return answer;
    }
}
