/*
 * Estimates tempo from taps. Each Return press or left click reads the DSP clock, and every
 * interval after the first tap is kept, so the label shows the mean BPM of all intervals so far. R
 * clears them and shows a dash until two new taps arrive.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class BpmCounter : MonoBehaviour
{
    Text text;
    private double previousBeat;
    private double now;
    private double ts;
    private bool started;
    List<double> timeSpan = new List<double>();
    // Start is called before the first frame update
    void Start()
    {
        text = GameObject.Find("tBPM").GetComponent<Text>();
    }

    // Update is called once per frame
    void Update()
    {
        if(Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButtonDown(0))
        {
            now = AudioSettings.dspTime;
            if (started)
            {
                ts = now - previousBeat;
                timeSpan.Add(ts);
                double sum = 0;
                for(int i = 0; i < timeSpan.Count; i++)
                {
                    sum += timeSpan[i];
                }
                sum /= timeSpan.Count;
                // Converts seconds per beat to beats per minute: a mean interval of 0.5 s gives 60
                // / 0.5 = 120.0.
                double bpm = 60 / sum;
                text.text = bpm.ToString("F1");
            }
            else started = true;
            // Set on every tap, including the first, which only arms the counter.
            previousBeat = now;
        }

        if (Input.GetKeyDown(KeyCode.R))
        {
            started = false;
            timeSpan.Clear();
            text.text = "-";
        }
    }

    public void BackToHome()
    {
        SceneManager.LoadScene("ChartMaker_Home");
    }
}
