// Stand-in for the game's detail model: once started it loads the detailed parts (its children,
// blank placeholders) over a frame and shows them.
using System.Collections;
using UnityEngine;

namespace RollingStock
{
    public class DetailModelController : MonoBehaviour
    {
        private void Start()
        {
            StartCoroutine(Configure());
        }

        private IEnumerator Configure()
        {
            yield return null;
            foreach (Transform child in transform)
            {
                child.gameObject.SetActive(true);
            }
        }
    }
}
