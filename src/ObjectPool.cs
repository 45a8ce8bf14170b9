/*
 * Keeps deactivated copies of prefab instances for reuse. Create looks up a stock by the prefab's
 * instance ID and hands back a live, inactive pooled object if one exists. Otherwise it
 * instantiates a new one and records which prefab it came from. Release reads that record to
 * decide whether an object goes back into its prefab's stock or is simply destroyed. Both tables
 * are keyed by Unity instance IDs, so an object is recycled only when released through the pool
 * that created it.
 */
using UnityEngine;
using System.Collections.Generic;

public class ObjectPool : MonoBehaviour
{
    private static ObjectPool me = null;
    public static ObjectPool Instance
    {
        get
        {
            if (!me)
            {
                var go = new GameObject();
                go.name = "ObjectPool";
                me = go.AddComponent<ObjectPool>();
            }
            return me;
        }
    }

    void Awake()
    {
        // A second pool coming alive destroys the previous pool component (not its GameObject) and
        // takes over as the shared instance.
        if (me && me != this)
        {
            Destroy(me);
        }

        me = this;
    }



    //key:生成に利用したプレハブのInstanceID
    //value:プレハブから生成したオブジェクトのリスト
    private Dictionary<int, Dictionary<int, GameObject>> pool = new Dictionary<int, Dictionary<int, GameObject>>();
    //key:生成したオブジェクトのInstanceID
    //value:生成に利用したプレハブのInstanceID
    private Dictionary<int, int> maked_keys = new Dictionary<int, int>();

    /// <summary>
    /// オブジェクトを破棄します
    /// </summary>
    /// <param name="go">破棄するオブジェクト</param>
    public void Release(GameObject go)
    {
        Release(go, false);
    }

    /// <summary>
    /// オブジェクトを破棄します
    /// </summary>
    /// <param name="go">破棄するオブジェクト</param>
    /// <param name="destroy">プールに回収しない</param>
    public void Release(GameObject go, bool destroy)
    {
        var go_key = go.GetInstanceID();
        int prefab_key = 0;
        if (maked_keys.TryGetValue(go_key, out prefab_key))
        {
            go.SetActive(false);

            if (!destroy)
            {
                //プールに回収
                pool[prefab_key][go_key] = go;
            }

            go.transform.parent = transform;

            if (destroy)
            {
                //破棄する
                Destroy(go);

                //作られたIDのテーブルから削除
                maked_keys.Remove(go_key);
            }
        }
        else
        {
            //普通に破棄
            Destroy(go);
        }
    }


    /// <summary>
    /// prefabからオブジェクトを作ります
    /// </summary>
    /// <param name="prefab">生成するオブジェクトのプレハブ</param>
    /// <returns>生成したオブジェクト</returns>
    public GameObject Create(GameObject prefab)
    {
        var prefab_key = prefab.GetInstanceID();
        Dictionary<int, GameObject> stock = null;

        // When the argument is not a known prefab but an instance this pool made, that instance's
        // source prefab and stock are used instead. Cloning a pooled object therefore still
        // recycles into one shared stock.
        if (!pool.TryGetValue(prefab_key, out stock))
        {
            int other_prefab_key = 0;
            if (maked_keys.TryGetValue(prefab_key, out other_prefab_key))
            {
                //作ったオブジェクトで作ろうとしている
                prefab_key = other_prefab_key;
                stock = pool[prefab_key];
            }
            else
            {
                //本当に新規

                stock = new Dictionary<int, GameObject>();
                pool[prefab_key] = stock;
            }
        }

        GameObject pikup = null;

        foreach (var kp in stock)
        {
            // Destroyed entries fail the Unity bool check and are skipped, but they stay in the
            // stock.
            if (kp.Value && !kp.Value.activeSelf)
            {
                //再利用できそう
                pikup = kp.Value;
                pikup.SetActive(true);

                foreach (var behaviour in pikup.GetComponentsInChildren<MonoBehaviour>())
                {
                    if (behaviour is Pool)
                    {
                        ((Pool)behaviour).ReActive();
                    }
                }

                break;
            }
        }

        if (pikup)
        {
            // Removed from the stock so one object can't be handed out twice. It stays in
            // maked_keys, so a later Release recycles it again.
            stock.Remove(pikup.GetInstanceID());
        }

        if (!pikup)
        {
            pikup = (GameObject)GameObject.Instantiate(prefab);
            maked_keys.Add(pikup.GetInstanceID(), prefab_key);
        }

        return pikup;
    }
}
