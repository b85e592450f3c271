/*
 * Builds a flat rectangular mesh for a long note, with its length taken from beat, bpm and
 * scrollTime, and sets a shader value on its own material once, when the lane key is held during
 * the note's span.
 */
using UnityEngine;
public class LongNoteController : MonoBehaviour {
    public float beat;
    public float bpm;
    Vector3[] vertices = new Vector3[4];
    int[] triangles = new int[6];
    MeshRenderer mr = new MeshRenderer();
    KeyCode[] gateKey = new KeyCode[4];
    public int gate;
    public double scrollTime;
    public GameDirector gameDirector;
    void Start () {
        bpm = gameDirector.bpm;
        gateKey[0] = KeyCode.D;
        gateKey[1] = KeyCode.F;
        gateKey[2] = KeyCode.J;
        gateKey[3] = KeyCode.K;
        meshfilter = gameObject.GetComponent<MeshFilter>();
        longNoteMesh = new Mesh();
        vertices[0] = new Vector3(-0.48f, 0, 0f);
        vertices[1] = new Vector3(0.48f, 0, 0f);
        // Far edge of the rectangle: with beat 5, bpm 120 and scrollTime 1 it sits at z =
        // 6000*4/120/1 = 200.
        vertices[2] = new Vector3(-0.48f, 0, 6000 * (beat-1) / bpm / (float)scrollTime);
        vertices[3] = new Vector3(0.48f, 0, 6000 * (beat-1) / bpm / (float)scrollTime);
        longNoteMesh.SetVertices(vertices);
        triangles[0] = 0;
        triangles[1] = 2;
        triangles[2] = 1;
        triangles[3] = 2;
        triangles[4] = 3;
        triangles[5] = 1;
        longNoteMesh.SetTriangles(triangles, 0);
        meshfilter.mesh = longNoteMesh;
        mr = gameObject.GetComponent<MeshRenderer>();
        // new Material copies originalMatl, so the SetFloat in Update changes this note only.
        mr.material = new Material(originalMatl);
    }
    public double judgeTiming;//ロングノート判定開始時間
    MeshFilter meshfilter;
    Mesh longNoteMesh;
    public Material originalMatl;//MeshRendererに貼るMaterial
    bool matlChanged = false;//Materialをボロボロにしたかどうか
    void Update () {
        // Passes only while dspTime lies between judgeTiming and judgeTiming + 60*(beat-1)/bpm, a
        // 2-second span for beat 5 at bpm 120; gate 5 maps to gateKey[1], F, and matlChanged
        // limits this to one change.
        if(AudioSettings.dspTime >= judgeTiming && AudioSettings.dspTime <= judgeTiming+60 * (beat-1) / bpm && matlChanged == false && Input.GetKey(gateKey[gate % 4])){
            mr = gameObject.GetComponent<MeshRenderer>();
            mr.material.SetFloat("_Border", 0.24f);
            matlChanged = true;
        }
            
    }
}
