/*
 * Judges key presses against gameDirector.notes for eight lanes. Lanes 0-3 are active while Space
 * is up and lanes 4-7 while it is held, and the D, F, J and K keys hit lane i%4 of the active
 * layer. Each lane keeps a cursor into its notes. Update misses notes that are 1/8 s overdue and
 * passes other presses to Judge, which grades the timing and hands off to JudgeNoteType. Tap notes
 * finish at once, long notes score each tick in Judge_long, and type 3/4 notes wait in
 * JudgeUp/JudgeDown for a matching Space press or release, which also switches the layer.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;

public class NoteJudgement : MonoBehaviour
{
    private string[] _laneKeys = { "d", "f", "j","k","e","r","u","i"};   // keyboard config
    [FormerlySerializedAs("gamedirector")] public GameDirector gameDirector;
    [FormerlySerializedAs("uimanager")] public UImanager uiManager;
    /// <summary>
    /// The cursors are static, so all instances share them, and Start zeroes them. A cursor
    /// advances only after its note is judged or missed.
    /// </summary>
    private static int[] _gateNoteNum = new int[8];       // 今見てる音符のindex
    /// <summary>
    /// Counts finished notes but stops at notesList.Count - 1.
    /// </summary>
    private static int _noteNum = 0;                       // check 用
    public double lastSpaceJudgeTime;       // 最後に行ったspaceに依る判定をした時間
    private double _lastSpaceKeyDownTime;   // 最後のSpaceKeyDown
    private double _lastSpaceKeyUpTime;     // 最後のSpaceKeyUp

    private const double permitTime = 0.050;        // up,down判定の際、Space押してから[s]以内だったらOKの時間
    private const double permitSimulTime = 0.033;  // simultime 判定用Judgeの前にもやっとく

    /// <summary>
    /// Set from Space in Update and by JudgeUp/JudgeDown; it picks which four lanes the lane keys
    /// address.
    /// </summary>
    private int isLaneUp;       // 0: 現在<space>: lane1/ 1: 現在<space> : lane2


    void Start()
    {
        for (var i = 0; i < 8; i++) _gateNoteNum[i] = 0;
    }

    void Update()
    {
        Debug.Log($"isLaneUp = {isLaneUp}");
        if(!gameDirector.pause){
            int prevIsLaneUp = isLaneUp;
            if (Input.GetKey(KeyCode.Space)) isLaneUp = 1;
            else if (Input.GetKeyUp(KeyCode.Space)) isLaneUp = 0;

            if (Input.GetKeyDown(KeyCode.Space))
                _lastSpaceKeyDownTime = AudioSettings.dspTime;
            if (Input.GetKeyUp(KeyCode.Space))
                _lastSpaceKeyUpTime = AudioSettings.dspTime;


            for(int i = 0; i < 8; i++) {
                if(gameDirector.notes[i, _gateNoteNum[i]] != null) {
                    // Within 1/8 s of a note of type 3 or higher on any lane, this frame's Space
                    // reading is discarded and the previous value restored, so only
                    // JudgeUp/JudgeDown switch the layer around such notes.
                    if(System.Math.Abs(AudioSettings.dspTime - gameDirector.initialNoteTime - gameDirector.notes[i, _gateNoteNum[i]].time) < 1.0/8.0 && gameDirector.notes[i, _gateNoteNum[i]].type >= 3) {
                        isLaneUp = prevIsLaneUp;
                    }
                    
                    // A note 0.125 s or more past its time and still unjudged is a miss. Long
                    // notes set judge when hit, so they are not missed while Judge_long still
                    // scores their ticks.
                    if(AudioSettings.dspTime - gameDirector.initialNoteTime  - gameDirector.notes[i, _gateNoteNum[i]].time >= 1.0/8.0 && !gameDirector.notes[i, _gateNoteNum[i]].judge) {
                        uiManager.Judgement(i, "miss");
                        gameDirector.UpdateScore("miss", "");
                        _gateNoteNum[i] += 1;
                    }else if(i / 4 == isLaneUp && Input.GetKeyDown(_laneKeys[(i%4)])) {
                        Judge(i % 4);
                    };
                }
            }
        }
        
    }

    private void Judge(int x)
    {
        // Restores the lane index that Update reduced to i % 4.
        x += 4 * isLaneUp;
        if (gameDirector.notes[x, _gateNoteNum[x]] == null)
        {
            return;
        }

        // A positive value means an early press: a note due at 10.000 hit at 9.950 gives 0.05,
        // which is marked fast and graded great.
        double time = gameDirector.initialNoteTime - AudioSettings.dspTime + gameDirector.notes[x, _gateNoteNum[x]].time;
        if (time > permitSimulTime)
        {
            gameDirector.notes[x, _gateNoteNum[x]].fast_or_late = "fast";
        }
        else if (time < -permitSimulTime)
        {
            gameDirector.notes[x, _gateNoteNum[x]].fast_or_late = "late";
        }

        double judgementTime = System.Math.Abs(time);
        // Bands are up to 0.033 s perfect, up to 0.066 great, under 0.100 good and under 0.125
        // bad. A press further off is ignored and the note stays current. Within ±0.033 s
        // fast_or_late is left unchanged.
        if (judgementTime <= permitSimulTime)
        {
            JudgeNoteType(x, "perfect");
        }
        else if (judgementTime <= 66.0/1000.0)
        {
            JudgeNoteType(x, "great");
        }
        else if (judgementTime < 100.0/1000.0)
        {
            JudgeNoteType(x, "good");
        }
        else if (judgementTime < 1.0 / 8.0) JudgeNoteType(x, "bad");      
    }

    private void JudgeNoteType(int x, string judge)
    {
        // Types 3 and 4 defer scoring to coroutines. Type 2 scores the hit now and leaves the
        // cursor to Judge_long. Type 0 scores and advances. Any other type stays unjudged.
        if(gameDirector.notes[x, _gateNoteNum[x]].type == 3) {
            StartCoroutine(JudgeUp(x, judge));
        } else if(gameDirector.notes[x, _gateNoteNum[x]].type == 4) {
            StartCoroutine(JudgeDown(x, judge));
        } else if(gameDirector.notes[x, _gateNoteNum[x]].type == 2) {
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            StartCoroutine(Judge_long(x));
        } else if(gameDirector.notes[x, _gateNoteNum[x]].type == 0) {
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            if(_noteNum < gameDirector.notesList.Count-1) _noteNum++;
            _gateNoteNum[x] += 1;
        }
    }

    IEnumerator Judge_long(int x)
    {
        int longBeatNum = 0;
        // The loop rereads the note through the lane cursor, so the cursor must stay on this note
        // until every tick is scored.
        while (longBeatNum < gameDirector.notes[x, _gateNoteNum[x]].longNoteTimes.Length)
        {
           
            // longNoteTimes are offsets from initialNoteTime. At most one tick is scored per
            // frame: perfect if the lane key is held at that moment, miss otherwise.
            double longBeatTime = gameDirector.initialNoteTime + gameDirector.notes[x, _gateNoteNum[x]].longNoteTimes[longBeatNum];
            if (AudioSettings.dspTime > longBeatTime)
            {
                if (Input.GetKey(_laneKeys[x % 4]))
                {
                    gameDirector.UpdateScore("perfect", "");
                    uiManager.Judgement(x, "perfect");
                }
                else
                {
                    gameDirector.UpdateScore("miss", "");
                    uiManager.Judgement(x, "miss");
                }
                longBeatNum++;
            }
            yield return null;
        }
        if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
        _gateNoteNum[x] += 1;
        yield return null;
    }

    IEnumerator JudgeUp(int x, string judge) {
        double _permitTimer = 0;
        // Judges at once when Space went down at most 0.05 s ago, or when another Space judgement
        // happened within 0.033 s, so switch notes on several lanes can share one press. Space at
        // 10.00 and the lane key at 10.03 passes.
        if(AudioSettings.dspTime - _lastSpaceKeyDownTime <= permitTime || AudioSettings.dspTime - lastSpaceJudgeTime <= permitSimulTime) {
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            if(_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
            _gateNoteNum[x] += 1;
            isLaneUp = 1;
            lastSpaceJudgeTime = AudioSettings.dspTime;
            yield return null;
        }else {
            bool goodJudged = false;
            // Otherwise waits frame by frame for Space to go down or be held. If more than 0.05 s
            // of frames pass first, the note scores good whatever its timing grade was, and the
            // layer is not switched.
            do {
                _permitTimer += Time.deltaTime;
                if(_permitTimer > permitTime) {
                    gameDirector.UpdateScore("good", gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
                    uiManager.Judgement(x, "good");
                    Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
                    gameDirector.notes[x, _gateNoteNum[x]].judge = true;
                    if(_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                    _gateNoteNum[x] += 1;
                    lastSpaceJudgeTime = AudioSettings.dspTime;
                    goodJudged = true;
                    break;
                }
                yield return null;
            }while(isLaneUp == 0 && !Input.GetKeyDown(KeyCode.Space));
            // Space arrived in time, so the original grade stands and the upper layer becomes
            // active.
            if(!goodJudged) {
                gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
                uiManager.Judgement(x, judge);
                Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
                gameDirector.notes[x, _gateNoteNum[x]].judge = true;
                if(_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                _gateNoteNum[x] += 1;
                lastSpaceJudgeTime = AudioSettings.dspTime;
                isLaneUp = 1;
            }
            yield return null;
        }
    }

    IEnumerator JudgeDown(int x, string judge) {
        double _permitTimer = 0;
        // Mirrors JudgeUp for type 4 notes: it is keyed on Space release and switches back to the
        // lower lanes.
        if(AudioSettings.dspTime - _lastSpaceKeyUpTime <= permitTime || AudioSettings.dspTime - lastSpaceJudgeTime <= permitSimulTime) {
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            if(_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
            _gateNoteNum[x] += 1;
            isLaneUp = 0;
            lastSpaceJudgeTime = AudioSettings.dspTime;
            yield return null;
        }else {
            bool goodJudged = false;
            do {
                _permitTimer += Time.deltaTime;
                if(_permitTimer > permitTime) {
                    gameDirector.UpdateScore("good", gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
                    uiManager.Judgement(x, "good");
                    Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
                    gameDirector.notes[x, _gateNoteNum[x]].judge = true;
                    if(_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                    _gateNoteNum[x] += 1;
                    lastSpaceJudgeTime = AudioSettings.dspTime;
                    goodJudged = true;
                    break;
                }
                yield return null;
            }while(isLaneUp == 1 && !Input.GetKeyUp(KeyCode.Space));
            if(!goodJudged) {
                gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
                uiManager.Judgement(x, judge);
                Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
                gameDirector.notes[x, _gateNoteNum[x]].judge = true;
                if(_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                _gateNoteNum[x] += 1;
                lastSpaceJudgeTime = AudioSettings.dspTime;
                isLaneUp = 0;
            }
            yield return null;
        }
    }
}
