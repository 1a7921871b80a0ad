using System;
using System.Linq;
using UnityEngine;

namespace PlaceableRadio.Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host();
            host.StartPlugin();
            host.RegisterPrefabs();
            foreach (Piece piece in host.HammerPieces.m_pieces.Select(prefab => prefab.GetComponent<Piece>()))
            {
                string costs = string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
                Console.WriteLine("The hammer lists " + piece.m_name + " (" + piece.m_category + "): " + costs + ", at " + piece.m_craftingStation.name);
            }

            GameObject radio = host.PlaceRadio();
            Console.WriteLine("Hover: " + radio.GetComponent<Hoverable>().GetHoverText());
            Console.WriteLine("Use: " + radio.GetComponent<Interactable>().Interact(host.Player, false, false));
            Console.WriteLine("Hover: " + radio.GetComponent<Hoverable>().GetHoverText());

            // Frames of 0.1 s until the first track starts again (at most about 5.5 hours); when
            // nothing plays after 10 s, the log above says why.
            AudioSource source = radio.GetComponent<AudioSource>();
            Material led = radio.transform.Find("Visual").Find("Indicator").GetComponent<Renderer>().sharedMaterial;
            AudioClip first = null;
            string last = null;
            for (int frame = 1; frame < 200000; frame++)
            {
                AudioClip clip = source.clip;
                float time = source.time;
                host.Step(0.1f);
                string now = Describe(source, led);
                if (now != last)
                {
                    Console.WriteLine("[" + Time.time.ToString("0.0") + " s] " + now);
                    last = now;
                }
                first = first ?? source.clip;
                bool cameRound = clip != null && source.isPlaying && source.clip == first && (clip != first || source.time < time);
                if (cameRound || (first == null && frame >= 100))
                {
                    break;
                }
            }

            Console.WriteLine("Use: " + radio.GetComponent<Interactable>().Interact(host.Player, false, false));
            host.Step(0.1f);
            Console.WriteLine("[" + Time.time.ToString("0.0") + " s] " + Describe(source, led));
            Console.WriteLine("Hover: " + radio.GetComponent<Hoverable>().GetHoverText());
        }

        private static string Describe(AudioSource source, Material led)
        {
            string clip = source.clip != null ? source.clip.name : "no clip";
            return clip + (source.isPlaying ? " playing" : " stopped") + ", LED (" + led.color.r + ", " + led.color.g + ", " + led.color.b + ")";
        }
    }
}
