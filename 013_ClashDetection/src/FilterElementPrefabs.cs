/*
 * Holds the prefab for every kind of filter header and filter row, and sets up an object pool for
 * each of them in Awake so that views can later be spawned from those pools.
 */
using UnityEngine;

public class FilterElementPrefabs : MonoBehaviour
{
    [SerializeField]
    public FilterHeaderView filterHeaderPrefab;
    [SerializeField]
    public ColorElementView colorFilterElementPrefab;
    [SerializeField]
    public SimpleStringElementView simpleStringFilterElementPrefab;
    [SerializeField]
    public LocalizableStringElementView localizableStringElementPrefab;
    [SerializeField]
    public StampElementView abbreviationFilterElementPrefab;
    [SerializeField]
    public PriorityElementView priorityFilterElementPrefab;
    [SerializeField]
    public StatusElementView statusFilterElementPrefab;
    [SerializeField]
    public SheetElementView sheetElementPrefab;

    private void Awake()
    {
        // Headers, color, priority and status rows get explicit pool counts, while the string,
        // stamp, sheet and localizable rows rely on CreatePool's default.
        filterHeaderPrefab.CreatePool(20);
        colorFilterElementPrefab.CreatePool(10);
        simpleStringFilterElementPrefab.CreatePool();
        abbreviationFilterElementPrefab.CreatePool();
        priorityFilterElementPrefab.CreatePool(6);
        statusFilterElementPrefab.CreatePool(5);
        sheetElementPrefab.CreatePool();
        localizableStringElementPrefab.CreatePool();
    }
}
