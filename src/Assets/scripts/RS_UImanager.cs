/*
 * Holds references to the result screen's text fields and jacket image, and can turn a PNG file on
 * disk into a sprite.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.IO;


public class RS_UImanager : MonoBehaviour
{
    public TextMeshProUGUI Score;
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Composer;
    public TextMeshProUGUI Illustrator;
    public TextMeshProUGUI ChartEditor;
    public Image Jacket;
    public ResultManager resultManager;
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Reads the whole file into memory, takes the pixel size from the PNG header, and builds a
    /// sprite with its pivot at the bottom-left corner (Vector2.zero). A path that does not exist
    /// makes FileStream throw, because this copy has no NoImage fallback.
    /// </summary>
    Sprite ReadTexture(string path)
    {
        // ファイル読み込みバイナリ型
        var bin = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        var rb = bin.ReadBytes((int)bin.BaseStream.Length);
        bin.Close();

        // PNGヘッダから幅と高さを取得
        int pos = 16;
        int width = 0;
        // PNG stores width, then height, as big-endian 32-bit integers at bytes 16–23. For
        // example, bytes 00 00 01 F4 give 1*256 + 244 = 500.
        for (int i = 0; i < 4; i++) width = width * 256 + rb[pos++];
        int height = 0;
        for (int i = 0; i < 4; i++) height = height * 256 + rb[pos++];

        // テクスチャの生成
        Texture2D texture = new Texture2D(width, height);
        // LoadImage resizes the texture to the decoded image, so the header values only set the
        // starting size.
        texture.LoadImage(rb); // 画像を読み込み
                               // スプライトに変換
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        return sprite;
    }

}
