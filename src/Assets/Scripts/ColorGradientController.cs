/*
 * Copies the inspector color list into the Image's material at startup, as a count and an RGB
 * vector array with alpha dropped, for the shader to read.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class ColorGradientController : MonoBehaviour
{
	[SerializeField] Color[] colors;

	Material mat;

	void Awake()
	{
		mat = GetComponent<Image>().material;
		mat.SetInt( "_ColorCount", colors.Length );
		Vector4[] vectorArr = new Vector4[colors.Length];
		for( int i = 0; i < colors.Length; i++ )
		{
			vectorArr[i].x = colors[i].r;
			vectorArr[i].y = colors[i].g;
			vectorArr[i].z = colors[i].b;
		}
		mat.SetVectorArray("_Colors", vectorArr  );
	}
}
