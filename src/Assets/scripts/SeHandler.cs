using UnityEngine;

/// <summary>
/// Plays dong.wav on F or J and ka.wav on D or K, both loaded from Application.dataPath.
/// </summary>
public class SeHandler : MonoBehaviour
{
    System.Media.SoundPlayer dong;
    System.Media.SoundPlayer ka;
    // Start is called before the first frame update
    void Start()
    {
        dong = new System.Media.SoundPlayer(Application.dataPath+"/dong.wav");
        ka = new System.Media.SoundPlayer(Application.dataPath + "/ka.wav");
    }

    // Update is called once per frame
    void Update()
    {
        // The checks are independent, so pressing F and D in the same frame plays both sounds.
        if (Input.GetKeyDown(KeyCode.F) || Input.GetKeyDown(KeyCode.J))
        {
            dong.Play();
        }
        if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.K))
        {
            ka.Play();
        }
        
    }
}
