/*
 * Times hits against the system clock. From scene start it spawns a note every 500 ms beginning at
 * 1020 ms, and expects a hit every 500 ms beginning at 1520 ms. noteCounter indexes the oldest
 * unjudged note, and each judgement destroys that note and moves the hit target on by 500.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.UI;

public class JudgementSystem_Prototype : MonoBehaviour
{
    public GameObject pelrelioPrefab;
    List<GameObject> notes = new List<GameObject>();
    double instantiateTarget = 4500 - 3480;
    double shootTarget = 5000 - 3480;
    DateTime dt;
    DateTime startTime;
    Text judgeText;
    int noteCounter = 0;
    // Start is called before the first frame update
    void Start()
    {
        Application.targetFrameRate = 60;
        dt = DateTime.Now;
        Debug.Log(dt);
        Debug.Log(dt.Millisecond);
        startTime = DateTime.Now;
        judgeText = GameObject.Find("JudgeText").GetComponent<Text>();
    }

    // Update is called once per frame
    void Update()
    {
        TimeSpan timeSpan = DateTime.Now - startTime;
        double currentTime = timeSpan.TotalMilliseconds;

        // Only one note spawns per frame, so after a slow frame spawns catch up over the following
        // frames.
        if (currentTime > instantiateTarget)
        {
            GameObject pelrelio = Instantiate(pelrelioPrefab, new Vector3(0f, 4f, 0f), Quaternion.identity);
            notes.Add(pelrelio);
            instantiateTarget += 500;
        }

        // Runs before input is read, so a target 180 ms or more in the past counts as Bad even if
        // Return is pressed this frame.
        if(currentTime - shootTarget >= 180)
        {
            shootTarget += 500;
            judgeText.text = "Bad";
            Destroy(notes[noteCounter]);
            noteCounter++;
        }

        if (Input.GetKeyDown(KeyCode.Return))
        {
            double difference = currentTime - shootTarget;
            Debug.Log(difference);
            // The bounds are strict: exactly 30 ms off falls to Good, and a press 180 ms or more
            // early does nothing.
            if (difference > -30 && difference < 30)
            {
                judgeText.text = "Excellent";
                shootTarget += 500;
                Destroy(notes[noteCounter]);
                noteCounter++;
            }
            else if (difference > -60 && difference < 60)
            {
                judgeText.text = "Good";
                shootTarget += 500;
                Destroy(notes[noteCounter]);
                noteCounter++;
            }
            else if (difference > -180 && difference < 180)
            {
                judgeText.text = "Bad";
                shootTarget += 500;
                Destroy(notes[noteCounter]);
                noteCounter++;
            }
        }
    }
}
