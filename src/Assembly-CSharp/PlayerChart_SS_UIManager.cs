/*
 * Drives a looping list of 13 song plates: each plate GameObject keeps its index but is drawn in
 * slot (index + plateRotate) % 13, so scrolling changes plateRotate and rewrites the text of only
 * the plate that wraps from one edge to the other. Slot 6 is the centre and shows
 * pcsm.charts[pcsm.selectedChart], with the slots above and below showing the charts up to six
 * before and after it, wrapping around the chart list. Init finds the plates, fills them and
 * expands the centre. Jump and ScrolltoNext collapse the centre if it is expanded, rotate the
 * plates one slot per step, then re-expand the centre with the detail panel and restart the BGM
 * coroutine. The busy flag marks these rearrangements and showDetail tracks whether the centre is
 * expanded; each coroutine reads showDetail to decide whether to collapse first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

using UnityEngine.Video;
using UnityEngine.Networking;
using System;


public class PlayerChart_SS_UIManager : MonoBehaviour
{
    /// <summary>
    /// Indexed by plate number from the scene object name, so the parallel arrays below refer to
    /// the same plate at the same index.
    /// </summary>
    List<GameObject> songPlates = new List<GameObject>();
    public PlayerChartSelectManager pcsm;
    TMP_Text[] song_title_txt = new TMP_Text[13]; TMP_Text[] composer_txt = new TMP_Text[13];
    TMP_Text[] plays_txt = new TMP_Text[13]; TMP_Text[] result_txt = new TMP_Text[13];
    GameObject[] song_title_obj = new GameObject[13]; GameObject[] composer_obj = new GameObject[13];
    GameObject[] plays_obj = new GameObject[13]; GameObject[] result_obj = new GameObject[13];
    Renderer[] songPlate_rnd = new Renderer[13];
    GameObject[] plate_btn = new GameObject[13];
    /// <summary>
    /// platePos holds slot positions in layout units, top to bottom: slot 0 at y 335, slot 6 at
    /// about 1.5 and slot 12 at about -332.
    /// </summary>
    Vector3[] platePos = new Vector3[13]; Vector3[] plateScale = new Vector3[13];
    public GameObject detail;
    public TMP_Text detail_title; public TMP_Text detail_composer; public TMP_Text detail_author; public TMP_Text detail_plays;
    public TMP_Text detail_result;
    /// <summary>
    /// Starts true so the list reads as busy until Init has placed and filled every plate.
    /// </summary>
    public bool busy = true;
    /// <summary>
    /// Handle of the running BGM coroutine, kept so Jump and ScrolltoNext can stop it before
    /// starting the next chart's music.
    /// </summary>
    Coroutine playBGM;
    /// <summary>
    /// Rotation offset: plate i sits in slot (i + plateRotate) % 13, so the centre plate is mod(6 -
    /// plateRotate, 13). Kept in 0..12 by mod.
    /// </summary>
    int plateRotate = 0;
    /// <summary>
    /// True while the centre plate is enlarged and the detail panel shown; Jump and ScrolltoNext
    /// collapse the plate first only when this is set.
    /// </summary>
    bool showDetail = false;
    /// <summary>
    /// Needs pcsm.charts to be non-empty and the scene to hold objects named "song_plate (0)" to
    /// "song_plate (12)", each with song_title, composer, plays, result and Button children.
    /// </summary>
    public IEnumerator Init()
    {
        for (int i = 0; i < 13; i ++)
        {
            songPlates.Add(GameObject.Find($"song_plate ({i})"));
            // Example: i = 6 gives y = -333.5 + 335 = 1.5, the centre slot.
            platePos[i] = new Vector3(0, -55.5833f * i + 335, 0);
        }

        for (int i = 0; i < 13; i++)
        {
            song_title_obj[i] = songPlates[i].transform.Find("song_title").gameObject;
            composer_obj[i] = songPlates[i].transform.Find("composer").gameObject;
            plays_obj[i] = songPlates[i].transform.Find("plays").gameObject;
            result_obj[i] = songPlates[i].transform.Find("result").gameObject;

            song_title_txt[i] = song_title_obj[i].GetComponent<TMP_Text>();
            composer_txt[i] = composer_obj[i].GetComponent<TMP_Text>();
            plays_txt[i] = plays_obj[i].GetComponent<TMP_Text>();
            result_txt[i] = result_obj[i].GetComponent<TMP_Text>();

            songPlate_rnd[i] = songPlates[i].GetComponent<Renderer>();

            plate_btn[i] = songPlates[i].transform.Find("Button").gameObject;
            // The lambda captures a variable, and a for loop's i is one shared variable, so
            // without this copy every button would pass the final value 13.
            int tmp = i;
            // Each button passes its plate index, not a slot or chart index; Jump compares that
            // index against the centre plate.
            plate_btn[i].GetComponent<Button>().onClick.AddListener(() => { pcsm.Jump(tmp); });
        }

        for (int i = 0; i < 13; i ++)
        {
            // Plate i goes to slot (i + plateRotate) % 13; with plateRotate at 0 each plate lands
            // in the slot of its own number.
            int plateNum = (i + plateRotate) % 13;
            songPlates[i].transform.position = World2Rect(platePos[plateNum]);
        }

        for (int i = 0; i < 13; i++)
        {
            // Plate i shows the chart i - 6 places from the selection, wrapped. Example:
            // selectedChart 2, 20 charts, i = 0 gives mod(-4, 20) = 16.
            song_title_txt[i].text = pcsm.charts[mod(pcsm.selectedChart + i - 6, pcsm.charts.Count)].songTitle;
            composer_txt[i].text = pcsm.charts[mod(pcsm.selectedChart + i - 6, pcsm.charts.Count)].composer;
            plays_txt[i].text = pcsm.charts[mod(pcsm.selectedChart + i - 6, pcsm.charts.Count)].plays.ToString() + " plays";
            result_txt[i].text = SaveDataManager.GetResult(pcsm.charts[mod(pcsm.selectedChart + i - 6, pcsm.charts.Count)].songID, "NORMAL");

            // Every plate is dimmed to dark grey here; the centre one is turned white just below.
            songPlate_rnd[i].material.color = new Color32(50, 50, 50, 255);
        }

        songPlate_rnd[6].material.color = Color.white;
        // Only the centre plate's text is set to black; the others keep the text colour they
        // already have.
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.black;
        composer_txt[mod(6 - plateRotate, 13)].color = Color.black;
        plays_txt[mod(6 - plateRotate, 13)].color = Color.black;
        result_txt[mod(6 - plateRotate, 13)].color = Color.black;


        busy = false;
        yield return null;
        // The list shows at normal size for one second before the centre expands into the detail
        // view.
        yield return new WaitForSeconds(1);

        showDetail = true;
        // The centre plate's own labels and button are hidden because the detail panel takes their
        // place on the enlarged plate.
        song_title_obj[mod(6 - plateRotate, 13)].SetActive(false);
        composer_obj[mod(6 - plateRotate, 13)].SetActive(false);
        plays_obj[mod(6 - plateRotate, 13)].SetActive(false);
        result_obj[mod(6 - plateRotate, 13)].SetActive(false);
        plate_btn[mod(6 - plateRotate, 13)].SetActive(false);
        while (true)
        {
            float deltaTime = Time.deltaTime;

            // Slots 0 to 5 move up and slots 7 to 12 move down to make room. World2Rect also adds
            // 1 to y, so the step is (0, 80/52 + 1, 0) times 5 per second.
            for (int i = 0; i < 6; i++)
            {
                songPlates[mod(i - plateRotate, 13)].transform.position += World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
            }
            for (int i = 7; i < 13; i++)
            {
                songPlates[mod(i - plateRotate, 13)].transform.position -= World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
            }

            // Grows 125 units per second in x. From the collapsed width of about 42.1 that passes
            // 67 in roughly 0.2 s.
            songPlates[mod(6 - plateRotate, 13)].transform.localScale += new Vector3(25f, 38f, 0) * 5 * deltaTime;

            // The loop stops on the centre plate's width rather than on time, so how far the other
            // plates travelled depends on frame timing. The snaps below remove that difference.
            if (songPlates[mod(6 - plateRotate, 13)].transform.localScale.x > 67f) break;

            yield return null;
        }
        // Snaps to the exact expanded scale, because the last frame overshoots 67.
        songPlates[mod(6 - plateRotate, 13)].transform.localScale = new Vector3(67f, 46f, 52f);

        // Places each plate exactly 112 units above or below its own slot, whatever distance the
        // animation covered.
        for (int i = 0; i < 6; i++)
        {
            songPlates[mod(i - plateRotate, 13)].transform.position = World2Rect(platePos[i] + new Vector3(0, 112, 0));
        }
        for (int i = 7; i < 13; i++)
        {
            songPlates[mod(i - plateRotate, 13)].transform.position = World2Rect(platePos[i] - new Vector3(0, 112, 0));
        }

        detail.SetActive(true);

        detail_title.text = pcsm.charts[pcsm.selectedChart].songTitle;
        // A missing composer or chart editor shows as empty text rather than passing null into the
        // label.
        detail_composer.text = pcsm.charts[pcsm.selectedChart].composer ?? "";
        detail_author.text = pcsm.charts[pcsm.selectedChart].chartEditor ?? "";
        detail_plays.text = pcsm.charts[pcsm.selectedChart].plays.ToString();

        // Default text, kept when GetScore returns -1, which this code treats as no saved NORMAL
        // score.
        string resStr = "未プレイ";
        if (SaveDataManager.GetScore(pcsm.charts[pcsm.selectedChart].songID, "NORMAL") != -1)
            resStr = $"{SaveDataManager.GetScore(pcsm.charts[pcsm.selectedChart].songID, "NORMAL")} / {SaveDataManager.GetResult(pcsm.charts[pcsm.selectedChart].songID, "NORMAL")}";
        detail_result.text = resStr;


        // The handle is kept so that a later Jump or ScrolltoNext can stop this music before
        // starting the next.
        playBGM = StartCoroutine(pcsm.PlayBGM(pcsm.charts[pcsm.selectedChart].wavURL));
    }
    /// <summary>
    /// num is a plate index 0..12 from a plate button. The method rotates one slot at a time until
    /// that plate reaches slot 6, advancing pcsm.selectedChart once per step.
    /// </summary>
    public IEnumerator Jump(int num)
    {
        // Clicking the plate already in the centre does nothing and leaves busy unchanged.
        if (num == mod(6 - plateRotate, 13)) yield break;

        // The target is highlighted at once, before any movement, so the click shows immediately.
        songPlate_rnd[num].material.color = Color.white;
        song_title_txt[num].color = Color.black;
        composer_txt[num].color = Color.black;
        plays_txt[num].color = Color.black;
        result_txt[num].color = Color.black;

        // One frame is yielded after setting busy so the flag is visible before the plates start
        // to change.
        busy = true;
        yield return null;

        if (showDetail)
        {
            // Reverses Init's expansion: the detail panel hides and the spread plates move back
            // toward their slots.
            detail.SetActive(false);
            while (true)
            {
                float deltaTime = Time.deltaTime;

                for (int i = 0; i < 6; i++)
                {
                    songPlates[mod(i - plateRotate, 13)].transform.position -= World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
                }
                for (int i = 7; i < 13; i++)
                {
                    songPlates[mod(i - plateRotate, 13)].transform.position += World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
                }

                // Shrinks at twice the growth speed (250 per second in x), so going from 67 to
                // below 42 takes about 0.1 s.
                songPlates[mod(6 - plateRotate, 13)].transform.localScale -= new Vector3(25f, 38f, 0) * 10 * deltaTime;

                if (songPlates[mod(6 - plateRotate, 13)].transform.localScale.x < 42f) break;

                yield return null;
            }
            // Restores the exact collapsed scale, which the overshooting loop does not land on.
            songPlates[mod(6 - plateRotate, 13)].transform.localScale = new Vector3(42.11558f, 8.108018f, 52f);


            // With the plate back at list size, its own labels and button are shown again.
            song_title_obj[mod(6 - plateRotate, 13)].SetActive(true);
            composer_obj[mod(6 - plateRotate, 13)].SetActive(true);
            plays_obj[mod(6 - plateRotate, 13)].SetActive(true);
            result_obj[mod(6 - plateRotate, 13)].SetActive(true);
            plate_btn[mod(6 - plateRotate, 13)].SetActive(true);

            showDetail = false;
        }

        // The old centre is dimmed before rotating, because another plate will take slot 6.
        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = new Color32(50, 50, 50, 255);
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.white;
        composer_txt[mod(6 - plateRotate, 13)].color = Color.white;
        plays_txt[mod(6 - plateRotate, 13)].color = Color.white;
        result_txt[mod(6 - plateRotate, 13)].color = Color.white;


        // The expression equals mod(6 - slot of num, 13), so it is above 6 exactly when the target
        // sits below the centre (slots 7 to 12). Example: plateRotate 0, num 9 gives mod(-3, 13) =
        // 10, so next is true and three steps bring plate 9 to the centre.
        bool next = mod(6 - plateRotate - num, 13) > 6;
        while (mod(6 - plateRotate, 13) != num)
        {
            // All plates snap to their slots at the start of each step, so easing left over from
            // the last step never builds up.
            for (int i = 0; i < 13; i++)
            {
                int plateNum = (i + plateRotate) % 13;
                songPlates[i].transform.position = World2Rect(platePos[plateNum]);
            }

            if (next)
            {
                // Moving down the list by one selects the following chart, wrapping at the end.
                pcsm.selectedChart = mod(pcsm.selectedChart + 1, pcsm.charts.Count);
                // cn is the chart six after the new selection, the one the new bottom slot must
                // show.
                int cn = mod(pcsm.selectedChart + 6, pcsm.charts.Count);
                // The plate now in slot 0 is the one that wraps to slot 12, so it alone is
                // rewritten, before it moves.
                song_title_txt[mod(0 - plateRotate, 13)].text = pcsm.charts[cn].songTitle;
                composer_txt[mod(0 - plateRotate, 13)].text = pcsm.charts[cn].composer;
                plays_txt[mod(0 - plateRotate, 13)].text = pcsm.charts[cn].plays.ToString() + " plays";
                result_txt[mod(0 - plateRotate, 13)].text = SaveDataManager.GetResult(pcsm.charts[cn].songID, "NORMAL");

                // Lowering plateRotate moves every plate up one slot; the slot 0 plate becomes
                // (-1) mod 13 = 12.
                plateRotate = mod(plateRotate - 1, 13);
            }
            else
            {
                // Mirror case: the selection moves back one chart, and the plate leaving slot 12
                // wraps to slot 0 with the chart six before it.
                pcsm.selectedChart = mod(pcsm.selectedChart - 1, pcsm.charts.Count);
                int cn = mod(pcsm.selectedChart - 6, pcsm.charts.Count);
                song_title_txt[mod(12 - plateRotate, 13)].text = pcsm.charts[cn].songTitle;
                composer_txt[mod(12 - plateRotate, 13)].text = pcsm.charts[cn].composer;
                plays_txt[mod(12 - plateRotate, 13)].text = pcsm.charts[cn].plays.ToString() + " plays";
                result_txt[mod(12 - plateRotate, 13)].text = SaveDataManager.GetResult(pcsm.charts[cn].songID, "NORMAL");

                plateRotate = mod(plateRotate + 1, 13);
            }

            // These are the two edge plates after the shift, one of them the plate that just
            // wrapped.
            int plate0 = mod(0 - plateRotate, 13);
            int plate12 = mod(12 - plateRotate, 13);

            // Edge plates jump straight into place and are left out of the easing below, so the
            // wrapping plate is not seen crossing the whole list.
            songPlates[plate0].transform.position = World2Rect(platePos[mod(plate0 + plateRotate, 13)]);
            songPlates[plate12].transform.position = World2Rect(platePos[mod(plate12 + plateRotate, 13)]);

            // Ten frames of easing per step: each frame closes 20 × deltaTime of the remaining
            // gap, about a third at 60 fps, leaving under 2% before the snap below.
            for (int j = 0; j < 10; j++)
            {
                for (int i = 0; i < 13; i++)
                {
                    if (i != mod(0 - plateRotate, 13) && i != mod(12 - plateRotate, 13))
                    {
                        int plateNum = (i + plateRotate) % 13;
                        songPlates[i].transform.position += (World2Rect(platePos[plateNum]) - songPlates[i].transform.position) * 20 * Time.deltaTime;
                    }
                }
                yield return null;
            }

            for (int i = 0; i < 13; i++)
            {
                int plateNum = (i + plateRotate) % 13;
                songPlates[i].transform.position = World2Rect(platePos[plateNum]);
            }
        }

        // A short pause after the last step before the centre expands again.
        yield return new WaitForSeconds(0.15f);

        // From here the method repeats Init's expansion and detail fill for the newly centred
        // chart.
        showDetail = true;
        song_title_obj[mod(6 - plateRotate, 13)].SetActive(false);
        composer_obj[mod(6 - plateRotate, 13)].SetActive(false);
        plays_obj[mod(6 - plateRotate, 13)].SetActive(false);
        result_obj[mod(6 - plateRotate, 13)].SetActive(false);
        plate_btn[mod(6 - plateRotate, 13)].SetActive(false);
        while (true)
        {
            float deltaTime = Time.deltaTime;

            for (int i = 0; i < 6; i++)
            {
                songPlates[mod(i - plateRotate, 13)].transform.position += World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
            }
            for (int i = 7; i < 13; i++)
            {
                songPlates[mod(i - plateRotate, 13)].transform.position -= World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
            }

            songPlates[mod(6 - plateRotate, 13)].transform.localScale += new Vector3(25f, 38f, 0) * 5 * deltaTime;

            if (songPlates[mod(6 - plateRotate, 13)].transform.localScale.x > 67f) break;

            yield return null;
        }
        songPlates[mod(6 - plateRotate, 13)].transform.localScale = new Vector3(67f, 46f, 52f);

        for (int i = 0; i < 6; i++)
        {
            songPlates[mod(i - plateRotate, 13)].transform.position = World2Rect(platePos[i] + new Vector3(0, 112, 0));
        }
        for (int i = 7; i < 13; i++)
        {
            songPlates[mod(i - plateRotate, 13)].transform.position = World2Rect(platePos[i] - new Vector3(0, 112, 0));
        }


        detail.SetActive(true);

        detail_title.text = pcsm.charts[pcsm.selectedChart].songTitle;
        detail_composer.text = pcsm.charts[pcsm.selectedChart].composer ?? "";
        detail_author.text = pcsm.charts[pcsm.selectedChart].chartEditor ?? "";
        detail_plays.text = pcsm.charts[pcsm.selectedChart].plays.ToString();

        string resStr = "未プレイ";
        if (SaveDataManager.GetScore(pcsm.charts[pcsm.selectedChart].songID, "NORMAL") != -1)
            resStr = $"{SaveDataManager.GetScore(pcsm.charts[pcsm.selectedChart].songID, "NORMAL")} / {SaveDataManager.GetResult(pcsm.charts[pcsm.selectedChart].songID, "NORMAL")}";
        detail_result.text = resStr;


        // The previous chart's BGM coroutine is stopped before the new one starts, so only the
        // latest handle is kept.
        if (playBGM != null)
            StopCoroutine(playBGM);
        playBGM = StartCoroutine(pcsm.PlayBGM(pcsm.charts[pcsm.selectedChart].wavURL));

        // busy clears only after the detail panel and music are set up.
        busy = false;
        yield return null;
    }
    /// <summary>
    /// Scrolls the list by exactly one slot: next true moves the plates up (the bottom shows a
    /// later chart), false moves them down.
    /// </summary>
    public IEnumerator ScrolltoNext(bool next)
    {
        busy = true;
        yield return null;

        // Same collapse as in Jump, needed only when the centre is expanded.
        if (showDetail)
        {
            detail.SetActive(false);
            while (true)
            {
                float deltaTime = Time.deltaTime;

                for (int i = 0; i < 6; i++)
                {
                    songPlates[mod(i - plateRotate, 13)].transform.position -= World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
                }
                for (int i = 7; i < 13; i++)
                {
                    songPlates[mod(i - plateRotate, 13)].transform.position += World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
                }

                songPlates[mod(6 - plateRotate, 13)].transform.localScale -= new Vector3(25f, 38f, 0) * 10 * deltaTime;

                if (songPlates[mod(6 - plateRotate, 13)].transform.localScale.x < 42f) break;

                yield return null;
            }
            songPlates[mod(6 - plateRotate, 13)].transform.localScale = new Vector3(42.11558f, 8.108018f, 52f);


            song_title_obj[mod(6 - plateRotate, 13)].SetActive(true);
            composer_obj[mod(6 - plateRotate, 13)].SetActive(true);
            plays_obj[mod(6 - plateRotate, 13)].SetActive(true);
            result_obj[mod(6 - plateRotate, 13)].SetActive(true);
            plate_btn[mod(6 - plateRotate, 13)].SetActive(true);

            showDetail = false;
        }

        // Plates snap to their current slots so that any easing still running from an earlier call
        // does not carry over into this shift.
        for (int i = 0; i < 13; i++)
        {
            int plateNum = (i + plateRotate) % 13;
            songPlates[i].transform.position = World2Rect(platePos[plateNum]);
        }

        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = new Color32(50, 50, 50, 255);
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.white;
        composer_txt[mod(6 - plateRotate, 13)].color = Color.white;
        plays_txt[mod(6 - plateRotate, 13)].color = Color.white;
        result_txt[mod(6 - plateRotate, 13)].color = Color.white;


        // Unlike Jump, pcsm.selectedChart is not changed here. The new edge chart and the detail
        // panel both come from its current value, so they match the rotated list only if it
        // already holds the chart that will be centred.
        if (next)
        {
            int cn = mod(pcsm.selectedChart + 6, pcsm.charts.Count);
            song_title_txt[mod(0 - plateRotate, 13)].text = pcsm.charts[cn].songTitle;
            composer_txt[mod(0 - plateRotate, 13)].text = pcsm.charts[cn].composer;
            plays_txt[mod(0 - plateRotate, 13)].text = pcsm.charts[cn].plays.ToString() + " plays";
            result_txt[mod(0 - plateRotate, 13)].text = SaveDataManager.GetResult(pcsm.charts[cn].songID, "NORMAL");

            // As in Jump: the slot 0 plate wraps to slot 12 and every other plate moves up one
            // slot.
            plateRotate = mod(plateRotate - 1, 13);
        }
        else
        {
            int cn = mod(pcsm.selectedChart - 6, pcsm.charts.Count);
            song_title_txt[mod(12 - plateRotate, 13)].text = pcsm.charts[cn].songTitle;
            composer_txt[mod(12 - plateRotate, 13)].text = pcsm.charts[cn].composer;
            plays_txt[mod(12 - plateRotate, 13)].text = pcsm.charts[cn].plays.ToString() + " plays";
            result_txt[mod(12 - plateRotate, 13)].text = SaveDataManager.GetResult(pcsm.charts[cn].songID, "NORMAL");

            plateRotate = mod(plateRotate + 1, 13);
        }

        int plate0 = mod(0 - plateRotate, 13);
        int plate12 = mod(12 - plateRotate, 13);

        // The edge plates are placed directly, so only the inner eleven plates glide.
        songPlates[plate0].transform.position = World2Rect(platePos[mod(plate0 + plateRotate, 13)]);
        songPlates[plate12].transform.position = World2Rect(platePos[mod(plate12 + plateRotate, 13)]);


        // busy is cleared before the glide and re-expansion, so a further scroll can start while
        // the plates are still moving.
        busy = false;
        yield return null;

        // The plate now in slot 6 is highlighted right after the rotation, while the list is still
        // gliding.
        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = Color.white;
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.black;
        composer_txt[mod(6 - plateRotate, 13)].color = Color.black;
        plays_txt[mod(6 - plateRotate, 13)].color = Color.black;
        result_txt[mod(6 - plateRotate, 13)].color = Color.black;

        // 150 frames of easing, far more than Jump's 10 per step. Plates reach their slots within
        // a few dozen frames, and the rest only holds them there before the snap.
        for (int j = 0; j < 150; j++)
        {
            for (int i = 0; i < 13; i++)
            {
                if (i != mod(0 - plateRotate, 13) && i != mod(12 - plateRotate, 13))
                {
                    int plateNum = (i + plateRotate) % 13;
                    songPlates[i].transform.position += (World2Rect(platePos[plateNum]) - songPlates[i].transform.position) * 20 * Time.deltaTime;
                }
            }
            yield return null;
        }

        for (int i = 0; i < 13; i++)
        {
            int plateNum = (i + plateRotate) % 13;
            songPlates[i].transform.position = World2Rect(platePos[plateNum]);
        }

        // The pause and re-expansion below follow the same steps as the end of Jump.
        yield return new WaitForSeconds(0.15f);

        showDetail = true;
        song_title_obj[mod(6 - plateRotate, 13)].SetActive(false);
        composer_obj[mod(6 - plateRotate, 13)].SetActive(false);
        plays_obj[mod(6 - plateRotate, 13)].SetActive(false);
        result_obj[mod(6 - plateRotate, 13)].SetActive(false);
        plate_btn[mod(6 - plateRotate, 13)].SetActive(false);
        while (true)
        {
            float deltaTime = Time.deltaTime;

            for (int i = 0; i < 6; i++)
            {
                songPlates[mod(i - plateRotate, 13)].transform.position += World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
            }
            for (int i = 7; i < 13; i++)
            {
                songPlates[mod(i - plateRotate, 13)].transform.position -= World2Rect(new Vector3(0, 80, 0)) * 5 * deltaTime;
            }

            songPlates[mod(6 - plateRotate, 13)].transform.localScale += new Vector3(25f, 38f, 0) * 5 * deltaTime;

            if (songPlates[mod(6 - plateRotate, 13)].transform.localScale.x > 67f) break;

            yield return null;
        }
        songPlates[mod(6 - plateRotate, 13)].transform.localScale = new Vector3(67f, 46f, 52f);

        for (int i = 0; i < 6; i++)
        {
            songPlates[mod(i - plateRotate, 13)].transform.position = World2Rect(platePos[i] + new Vector3(0, 112, 0));
        }
        for (int i = 7; i < 13; i++)
        {
            songPlates[mod(i - plateRotate, 13)].transform.position = World2Rect(platePos[i] - new Vector3(0, 112, 0));
        }


        detail.SetActive(true);

        detail_title.text = pcsm.charts[pcsm.selectedChart].songTitle;
        detail_composer.text = pcsm.charts[pcsm.selectedChart].composer ?? "";
        detail_author.text = pcsm.charts[pcsm.selectedChart].chartEditor ?? "";
        detail_plays.text = pcsm.charts[pcsm.selectedChart].plays.ToString();

        string resStr = "未プレイ";
        if (SaveDataManager.GetScore(pcsm.charts[pcsm.selectedChart].songID, "NORMAL") != -1)
            resStr = $"{SaveDataManager.GetScore(pcsm.charts[pcsm.selectedChart].songID, "NORMAL")} / {SaveDataManager.GetResult(pcsm.charts[pcsm.selectedChart].songID, "NORMAL")}";
        detail_result.text = resStr;


        if (playBGM != null)
            StopCoroutine(playBGM);
        // The new chart's music replaces the old; busy was already cleared above.
        playBGM = StartCoroutine(pcsm.PlayBGM(pcsm.charts[pcsm.selectedChart].wavURL));
    }
    private void Update()
    {


    }
    /// <summary>
    /// Converts layout units to world position by dividing by 52 and adding 1 to y. Example: slot
    /// 0's y of 335 becomes about 7.44. Offset vectors passed in get the +1 as well.
    /// </summary>
    Vector3 World2Rect(Vector3 v3)
    {
        return new Vector3(v3.x / 52f, v3.y / 52f + 1, v3.z / 52f);
    }

    /// <summary>
    /// Always returns a value in 0..m-1 for positive m, unlike %, which keeps the sign of a. With m
    /// of 0 the % throws DivideByZeroException, and for negative a the while loop never ends.
    /// </summary>
    int mod(int a, int m)
    {
        int res = 0;

        if (a < 0)
        {
            // m is added until a is non-negative. Example: mod(-15, 13) goes -15 to -2 to 11 and
            // returns 11.
            while (a < 0) { a += m; }

            res = a % m;
        }
        else
        {
            res = a % m;
        }

        return res;
    }
}
