/*
 * Shows hint children in sibling order, one per Add; the first Add of a batch starts a one-second
 * dummy tween whose completion destroys every child shown so far and resets the count.
 */
using UnityEngine;
using DG.Tweening;

public class HintAnim : MonoBehaviour
{
    int nHint = 0;
    void Move()
    {
        float a = 0;
        DOTween.To(() => a, x => a = x, 1, 1).OnStart(() =>
        {
            
        }).OnComplete(()=> 
        {
            for (int i = nHint - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }
            nHint = 0;
        });
    }
    public void Add()
    {
        if (nHint==0)
        {
            Move();
        }
        transform.GetChild(nHint).gameObject.SetActive(true);
        nHint++;
    }
}
