/*
 * Scales a GridLayoutGroup's cell width and both spacing components by GameStart's screen ratio
 * once on Awake, leaving cell height unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GridLayoutGroup))]
public class GridWidthScale : MonoBehaviour
{
    void Awake()
    {
        GridLayoutGroup grid = GetComponent<GridLayoutGroup>();

        Vector2 cs = grid.cellSize;
        cs.x *= GameStart.Instance.scale;
        grid.cellSize = cs;
        grid.spacing = grid.spacing * GameStart.Instance.scale;
    }
}
