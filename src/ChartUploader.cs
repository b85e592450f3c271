/*
 * Sends the current chart and its music to the server from the chart maker. The panel opens first,
 * and uploading starts only while the agreement toggle is on. The coroutine then has ChartMaker
 * build the chart and reads both files from the paths in the ChartMaker input fields. It posts
 * them as a multipart form with the stored token, title and composer, and reports progress and
 * results through ChartMaker.ShowDialog.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using UnityEngine.UI;

public class ChartUploader : MonoBehaviour
{
    public ChartMaker chartMaker;
    public GameObject uploadPanel;

    public Toggle agree;

    

    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void UploadChart(string arg)
    {
        switch (arg)
        {
            case "open":
                uploadPanel.SetActive(true);
                break;

            case "upload":
                if (agree.isOn)
                {
                    uploadPanel.SetActive(false);
                    StartCoroutine(UploadChart_Coroutine());
                }
                break;

            case "cancel":
                uploadPanel.SetActive(false);
                break;
        }
    }

    IEnumerator UploadChart_Coroutine()
    {
        // A true result from MakeChart is treated as an empty chart, and the upload stops before
        // any file is read or sent.
        if (chartMaker.MakeChart())
        {
            chartMaker.ShowDialog("譜面が空です");
            yield break;
        }
        
        
        chartMaker.ShowDialog("譜面をアップロード中");

        WWWForm form = new WWWForm();

        // バイナリデータとして譜面ファイルを読み込み
        byte[] chart = File.ReadAllBytes(chartMaker.ifChartPath.text);

        // バイナリデータとして音楽ファイルを読み込み
        byte[] mp3 = File.ReadAllBytes(chartMaker.ifWav.text);

        // 各種パラメータを追加
        form.AddField("token", GameData.token);
        form.AddField("title", chartMaker.ifTitle.text);
        form.AddField("compose", chartMaker.ifCompose.text);
        // The form part names and file names are fixed, whatever the local files are called.
        form.AddBinaryData("chart", chart, "playerchart.chart");
        form.AddBinaryData("mp3", mp3, "music.mp3");

        Debug.Log("譜面アップロード中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://charts.example/upload/upload.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                chartMaker.ShowDialog(www.error);
            }
            else
            {
                string result = www.downloadHandler.text;
                Debug.Log(result);

                // The server replies in plain text. Only the exact body "succeeded" counts as
                // success; any other body is shown as an error.
                if (result == "succeeded")
                {
                    chartMaker.ShowDialog("譜面のアップロードに成功しました。");
                }
                else
                {
                    chartMaker.ShowDialog("Error:\n" + result);
                }
            }
        }
    }
    
}
