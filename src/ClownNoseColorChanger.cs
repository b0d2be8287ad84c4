/*
 * Resets the material's _Hue to 0 on Awake, then while shiftColors is set advances it by
 * shiftSpeed per second, wrapping within 0 to 1.
 */
using UnityEngine;

public class ClownNoseColorChanger : MonoBehaviour
{
    public Material clownNoseMaterial;
    public bool shiftColors;
    public float shiftSpeed = 0.2f;
    
    void Awake()
    {
        clownNoseMaterial.SetFloat("_Hue", 0);
    }

    void Update()
    {
        if(shiftColors)
        {
            float currentHue = clownNoseMaterial.GetFloat("_Hue");

            currentHue = Mathf.Repeat(currentHue + shiftSpeed * Time.deltaTime, 1);

            clownNoseMaterial.SetFloat("_Hue", currentHue);
        }
    }
}
