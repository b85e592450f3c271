/*
 * Moves a note each unpaused frame of the Go coroutine, either straight along -z or through the
 * waypoints in motionProperty, and destroys it sec seconds after it starts, or 0.2 s later when
 * autoPlay is off. Type 2 notes are never destroyed here. Start must run before Go so that vec and
 * timePoint are set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class NoteController : MonoBehaviour
{
    Vector3 vec;
    public float sec = 1;
    public float timepassed;
    public GameDirector gameDirector;
    public Vector3[] motionProperty = null;//可変の場合のみ入れて
    public int type;
    bool optionMove = false;
    float[] timePoint;
    void Start()
    {
        vec = new Vector3(0, 0, -1).normalized;
        if(motionProperty != null)
        {
            optionMove = true;
            timePoint = new float[motionProperty.Length];

            for (int i = 0; i < motionProperty.Length; i++)
            {
                // Segment end times split sec evenly: sec 2 with four waypoints gives 0.5, 1.0,
                // 1.5 and 2.0.
                timePoint[i] = sec * (i+1) / motionProperty.Length;
            }
            vec = motionProperty[0] - this.transform.position;
        }
    }
    public IEnumerator Go(){
        int tp = 0;//optionMove用のtimePointの配列のポジション
        bool autoPlay = gameDirector.autoPlay;
        while (true)
        {
            if(!gameDirector.pause){
                if (optionMove)
                {
                    // At each segment's end the note snaps onto that waypoint, which drops drift
                    // from uneven frame steps; after the last snap it keeps the final segment's
                    // direction.
                    if (timepassed >= timePoint[tp] && tp <motionProperty.Length - 1)
                    {
                        transform.position = motionProperty[tp];
                        vec = motionProperty[tp + 1] - motionProperty[tp];
                        tp++;
                    }
                    // Dividing by sec/n covers one segment vector per segment duration; Translate
                    // moves along the object's local axes.
                    transform.Translate(vec * Time.deltaTime / (sec/motionProperty.Length));
                }
                else
                {
                    // vec is a unit vector here, so the note travels 100 units over sec seconds.
                    transform.Translate(vec * Time.deltaTime * 100 / sec);
                }
                
                timepassed += Time.deltaTime;
                if (timepassed >= sec && autoPlay && type != 2)
                {
                    Destroy(this.gameObject);
                }
                else if (timepassed >= sec + 0.2f && type != 2)
                {//　スクロール開始からsec秒後にGameObjectを消去
                    Destroy(this.gameObject);
                }
            }
            yield return null;
        }     
    }
}
