/*
 * Animates the combo timer gauge: a line of particles rises and falls with Puzzle's combo_timer /
 * max_combo_timer ratio and ripples harder when that ratio jumps up. The coroutine waits until the
 * layout's timer exists, then runs once per frame, skipping frames while Places reports a stop.
 * Each frame it emits particles along the line and writes the same ratio into the timer's height
 * style.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TimerTails : MonoBehaviour {
    ParticleSystem ps;
    void Start () {
        ps = GetComponentInChildren<ParticleSystem>();
        StartCoroutine("draw");
    }

    IEnumerator draw(){
        while ( ! LayoutStagePuzzle.Instance.timer ) {
            yield return 0;
        }
        // One more frame passes before sheight, size and position are read from the layout.
        yield return 0;
        float max_y = LayoutStagePuzzle.Instance.sheight;
        Vector3 size = LayoutStagePuzzle.Instance.timer.size;
        Vector3 min_pos = LayoutStagePuzzle.Instance.timer.transform.position;
        min_pos.x = 0f;
        int h_num = 3;
        float[] htimers = new float[h_num];
        float old_pseek = 0f;
        float pseek = 0f;
        float wave_v = 0f, wave_height = 0f;
        float per = 0;
        while ( true ) {
            if ( Places.Instance.CheckStop() ) { yield return 0; continue; }
            // The three phases advance at speeds 1, 4 and 9, each sped up by wave_v.
            for ( int hi = 0; hi < h_num; hi++ ) {
                htimers[hi] += Time.deltaTime * 1f * (1f + wave_v) * (1 + hi) * (1 + hi);
            }
            float now_per = Puzzle.Instance.combo_timer / Puzzle.Instance.max_combo_timer;
            // per eases toward the real ratio at 5 × deltaTime per frame; a rising ratio also
            // kicks wave_v by the square root of the gap.
            per = Mathf.Lerp(per , now_per, Time.deltaTime * 5f);
            if ( per < now_per ) {
                wave_v += Mathf.Sqrt(now_per - per) * Time.deltaTime * 30f;
            }
            wave_height += wave_v * Time.deltaTime;
            // Both wave terms decay every frame, so the ripple calms down once the ratio stops
            // rising.
            wave_v *= (1f - Time.deltaTime * 2f);
            wave_height *= (1f - Time.deltaTime);
            pseek += Time.deltaTime * 100f;
            // pseek grows by 100 per second, and each whole step crossed emits one particle, e.g.
            // 2 per frame at 60 fps.
            for ( float i = old_pseek; i < pseek; i++ ) {
                Vector3 pos = min_pos + Vector3.up * max_y * 1.2f * per;
                float x = Random.Range( -size.x / 2f, size.x / 2f );
                pos += Vector3.right * x;
                float h_y = 0f;
                for ( int hi = 0; hi < h_num; hi++ ) {
                    // Sines of decreasing weight 1, 1/2, 1/3 stack into the wave, and a base
                    // amplitude of 0.1 keeps it moving while still.
                    h_y += Mathf.Sin(x + htimers[hi]) / (hi + 1) * (0.1f + wave_height);
                }
                pos += Vector3.up * h_y * 0.2f;
                Emit(pos + Vector3.forward * 0.3f);
            }
            old_pseek = pseek;
            LayoutStagePuzzle.Instance.timer.innerStyles.Add("height", per * 100f + "%");
            yield return 0;
        }
    }

    void Emit(Vector3 pos){
        Vector3 vel = Vector3.zero;
        float scale = Random.Range(0.2f, 0.4f);
        float lifetime = Random.Range(0.3f, 0.5f);
        Color color = Color.white;
        // gravityModifier is set on the whole system per emit, so switching combo_mode affects
        // particles already alive.
        if ( Puzzle.Instance.combo_mode ){
            vel += Vector3.up * Random.Range(0.1f, 0.13f);
            lifetime += 2.5f;
            color = new Color(Random.Range(0.2f, 1f),Random.Range(0.2f, 1f),Random.Range(0.2f, 1f),1f);
            ps.gravityModifier = 2f;
        }else{
            ps.gravityModifier = 0.1f;
        }
        color.a = Random.Range(0.4f, 0.6f);
        ps.Emit(pos, vel, scale, lifetime, color);
    }
}
