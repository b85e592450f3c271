/*
 * Sets the judgement text of one of eight lanes; a gate outside 0–7 throws.
 */
using UnityEngine;
using TMPro;

public class UImanager : MonoBehaviour
{
    //レーンごとの判定表示(0-3ゆか 4-7そら)
    public TMP_Text[] judgeText = new TMP_Text[8];

    //判定をそのレーンに表示する
    public void Judgement(int gate, string judge)
    {
        judgeText[gate].text = judge;
    }
}
