/*
 * Pools 20 AudioSources, added to this object in Awake, so up to 20 clips can overlap. Play hands
 * each clip to the first source that is not currently playing.
 */
using UnityEngine;

public class SoundManager : MonoBehaviour
{

    AudioSource[] audioSourceList = new AudioSource[20];

    void Awake()
    {
        for(int i = 0; i < audioSourceList.Length; ++i)
        {
            audioSourceList[i] = gameObject.AddComponent<AudioSource>();
        }
    }

    AudioSource GetUnusedAudioSource()
    {
        for (int i = 0; i < audioSourceList.Length; ++i)
        {
            if(!audioSourceList[i].isPlaying)
            {
                return audioSourceList[i];
            }
        }
        return null;
    }


    public void Play(AudioClip clip)
    {


        AudioSource source = GetUnusedAudioSource();
        // When all 20 sources are playing, the clip is dropped rather than queued or cutting
        // another sound off.
        if (source == null) return;

        source.clip = clip;

        source.Play();
    
    }

}
