/*
 * Plays pop and score effects: a pop reuses one particle system, moved, recolored and resized
 * before emitting one particle, while a score sprite rises, fades and is destroyed after both
 * tweens end.
 */
using UnityEngine;
using DG.Tweening;

public class EffectsManager : MonoBehaviour
{
    [SerializeField] ParticleSystem popParticleSystem;
    [SerializeField] GameObject[] circleScoresPrefabs;
    [SerializeField] float circleScoreRaiseDuration;
    [SerializeField] float circleScoreFadeDuration;
    [SerializeField] float circleScoreRaiseAmount;

    void Awake()
    {
        // Enables ONLY_NUMBERS on the shared material, which affects every renderer that uses that
        // material.
        if (circleScoresPrefabs[0])
            circleScoresPrefabs[0].GetComponent<SpriteRenderer>().sharedMaterial.EnableKeyword("ONLY_NUMBERS");
    }

    public void CreatePop(Vector3 position, Color color, float scale = 1)
    {
        popParticleSystem.transform.position = position;

        var main = popParticleSystem.main;
        main.startColor = color;
        // startSize is a struct copy, so it must be edited and then assigned back to take effect.
        var mainStartSize = main.startSize;
        mainStartSize.constant = scale;
        main.startSize = mainStartSize;

        var subEmittersModule = popParticleSystem.subEmitters;
        var leftSubEmitter = subEmittersModule.GetSubEmitterSystem(0).main;
        leftSubEmitter.startColor = color;
        var rightSubEmitter = subEmittersModule.GetSubEmitterSystem(1).main;
        rightSubEmitter.startColor = color;

        popParticleSystem.Emit(1);
    }

    public void SpawnCircleScore(CircleSize size, Vector3 pos)
    {
        // The enum value indexes the prefab array, so the array order must match the CircleSize
        // values.
        var spriteRend = Instantiate(circleScoresPrefabs[(int)size], pos, Quaternion.identity, transform).GetComponent<SpriteRenderer>();

        spriteRend.DOFade(0, circleScoreFadeDuration).SetEase(Ease.InQuart);
        spriteRend.transform.DOMoveY(pos.y + circleScoreRaiseAmount, circleScoreRaiseDuration).SetEase(Ease.OutQuart);
        // Waits for the longer of the two durations; for example, a fade of 0.5 and a raise of 0.8
        // destroy the sprite after 0.8 seconds.
        DOVirtual.DelayedCall(circleScoreFadeDuration > circleScoreRaiseDuration ? circleScoreFadeDuration : circleScoreRaiseDuration,
            () => { Destroy(spriteRend.gameObject); });
    }
}
