/*
 * Turns a click on the chart editing surface into a lane (gate) and a beat column, and asks the
 * ChartMaker to add a note there. This happens only while ChartMaker.editMode is on. The click is
 * converted to world space through the main camera. UpdateBeat is called before each AddNote so
 * that the note lands in the chosen column.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ChartMakerButtonManager : MonoBehaviour, IPointerClickHandler
{
    public ChartMaker chartMaker;

    public void OnPointerClick(PointerEventData pointerEventData)
    {
        if (chartMaker.editMode)
        {
            Vector3 clickPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);

            int gate = 0;
            float buffer = Mathf.Abs(4.78f - clickPosition.y);
            // Rows sit at y = 4.78 - 8.33*i/7 for i = 0..7, from top to bottom. The scan steps
            // down while each row is no farther from the click than the best so far, and stops at
            // the first row that is farther, so gate ends as the nearest row.
            for (int i = 1; i < 8; i++)
            {
                if (Mathf.Abs(4.78f - 8.33f * i / 7 - clickPosition.y) > buffer)
                {
                    break;
                }
                gate = i;
                buffer = Mathf.Abs(4.78f - 8.33f * i / 7 - clickPosition.y);
            }

            int beat = 0;
            buffer = Mathf.Abs(-9.1f - clickPosition.x);
            for (int j = 0; j < chartMaker.lpb; j++)
            {
                // Columns sit at x = -9.1 + 19*j/lpb. With lpb 4 and a click at x = 0.4, the
                // candidates are -9.1, -4.35 and 0.4, which gives beat 2.
                if (Mathf.Abs(-9.1f + 19f * j / chartMaker.lpb - clickPosition.x) > buffer)
                {
                    break;
                }
                beat = j;
                buffer = Mathf.Abs(-9.1f + 19f * j / chartMaker.lpb - clickPosition.x);
            }

            Debug.Log("gate:" + gate + ", beat:" + beat);

            if (pointerEventData.button == PointerEventData.InputButton.Left)
            {
                //ノーツ追加
                chartMaker.UpdateBeat(beat);
                chartMaker.AddNote(1, gate);
            }
            else if (pointerEventData.button == PointerEventData.InputButton.Right)
            {
                chartMaker.UpdateBeat(beat);
                chartMaker.AddNote(3, gate);
            }
        }
    }
}
