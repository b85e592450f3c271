using UnityEngine;

public class Test_pelrelio1 : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // 全プレイヤー認証情報を取得
        SaveDataManager.LoadPlayers();
        SaveDataManager.Load(""); // ゲスト

        //結果読み込み
        Debug.Log(SaveDataManager.GetScore("0", "NORMAL")); //楽曲IDは全て一致させている
        Debug.Log(SaveDataManager.GetResult("0", "NORMAL"));
        Debug.Log(SaveDataManager.GetScore("1", "NORMAL"));
        Debug.Log(SaveDataManager.GetResult("1", "NORMAL"));

        SaveDataManager.Save(""); // ゲスト
    }

    // Update is called once per frame
    void Update()
    {

    }
}
