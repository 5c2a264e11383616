using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace Jaltador
{
    /// <summary>
    /// Interface sounds by name, each made once and played through one AudioSource that survives
    /// scene loads. Nothing plays while PlayerPrefs soundMuted is 1, and soundVolume scales every
    /// clip.
    /// </summary>
    public static class GameAudio
    {
        static AudioSource source;
        static readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>();
        public static void Play(string name)
        {
            if(PlayerPrefs.GetInt("soundMuted",0)==1)return;
            if(!source)
            {
                var host=new GameObject("Game audio");Object.DontDestroyOnLoad(host);
                // Board3D adds a listener only when none exists, so the two never both add one.
                if(Object.FindFirstObjectByType<AudioListener>()==null)host.AddComponent<AudioListener>();
                source=host.AddComponent<AudioSource>();source.playOnAwake=false;source.spatialBlend=0;
            }
            if(!clips.TryGetValue(name,out var clip)||!clip)clips[name]=clip=Clip(name);
            source.PlayOneShot(clip,PlayerPrefs.GetFloat("soundVolume",1f));
        }
        /// <summary>
        /// Every notice shown gets the event chime, whatever its text.
        /// </summary>
        public static void Event(string line){Play("event");}
        /// <summary>
        /// "event" is a 0.4 s chime of two notes, 660 Hz then 990 Hz; "card" a 0.25 s noise swish;
        /// any other name a 0.06 s 1400 Hz tick. Each fades linearly to silence at the end, and a
        /// seed per name makes every run sound the same.
        /// </summary>
        static AudioClip Clip(string name)
        {
            const int rate=22050;bool chime=name=="event",swish=name=="card";float length=chime?.4f:swish?.25f:.06f;
            var data=new float[(int)(rate*length)];var rng=new System.Random(name.Length);
            for(int i=0;i<data.Length;i++)
            {
                float t=(float)i/rate;float env=Mathf.Exp(-(chime?t%.2f:t)*(chime?9:swish?14:70))*(1-t/length);
                data[i]=(float)((rng.NextDouble()*2-1)*(swish?.35:.03)+System.Math.Sin(2*System.Math.PI*(chime?(t<.2f?660:990):swish?320:1400)*t)*(swish?.05:.35))*env;
            }
            var c=AudioClip.Create(name,data.Length,1,rate,false);c.SetData(data,0);return c;
        }
    }
    /// <summary>
    /// Gives the Button on its object the click sound. The Button must be added first; onClick
    /// fires only while the Button is interactable.
    /// </summary>
    public sealed class ButtonSound:MonoBehaviour
    {
        void Awake(){GetComponent<Button>().onClick.AddListener(()=>GameAudio.Play("click"));}
    }
}
