/*
 * Animates the child object named "effect" as a hit effect. The shake coroutine grows it and fades
 * its sprite each frame, then restores its scale and an opaque white colour. It looks the child up
 * itself if Start has not run yet.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NoteMarkerController : MonoBehaviour
{
    private GameObject effect;
    private SpriteRenderer sp;

    // Start is called before the first frame update
    void Start()
    {
        effect = transform.Find("effect").gameObject;
        sp = effect.GetComponent<SpriteRenderer>();
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public IEnumerator shake()
    {
        if(effect == null || sp == null) {
            effect = transform.Find("effect").gameObject;
            sp = effect.GetComponent<SpriteRenderer>();
        }
        Vector3 v3 = new Vector3(14f, 14f, 14f);
        Vector3 initialScale = effect.transform.localScale;
        while (effect.transform.localScale.x <= 3.6)
        {
            effect.transform.localScale += v3 * Time.deltaTime;
            // The cast to byte truncates, so at 60 fps each frame removes 16 of 255 alpha.
            sp.color -= new Color32(0, 0, 0, (byte)(1000 * Time.deltaTime));
            yield return null;
        }
        effect.transform.localScale = initialScale;
        sp.color = Color.white;
        yield break;
    }
}
