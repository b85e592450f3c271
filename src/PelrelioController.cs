using UnityEngine;

public class PelrelioController : MonoBehaviour
{
    public double target;
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // This is 0.2667 units per frame at 60 fps, about 16 units/s.
        transform.Translate(0f, -0.2667f * 60 * Time.deltaTime, 0f);
        if(transform.position.y < -12)
        {
            Destroy(gameObject);
        }
    }
}
