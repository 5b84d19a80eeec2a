/*
 * Follows a thief through three visual phases. OnEnable links to the thief from agentLink and
 * starts Dig. Update moves Dig to Travel or Emerge, and Travel to Emerge, from the thief's flags
 * and state, and after 1.5 seconds of Emerge asks the thief to destroy this attachment once.
 * StartEffect plays one particle system, stops the other two, cues a named spot effect and hides
 * the blob shadow only during Travel.
 */
using UnityEngine;

public class GroundhogGadget : Effector {
    public enum EffectType { Dig, Travel, Emerge }
    public ParticleSystem _digParticles;
    public ParticleSystem _particles;
    public ParticleSystem _emergeParticles;
    public SpotEffectWithFade spotEffect;

    private EffectType _currentEffect;
    private float _despawnTimer;
    private Thief _thief;
    private BlobShadow _blobShadow;
    private bool _started = false;
    private bool _despawned = false;

    protected unsafe void OnEnable() {
        if (agentParam == null) {
            Brameren.Debug.LogError("OnEnable: no agent param");
        }
        if ((*agentParam & (1 << 13)) == 0) {
            Brameren.Debug.LogErrorf("OnEnable: no link param");
        }

        // The thief may have no BlobShadow; StartEffect checks for null before touching it.
        _thief = (Thief)agentLink;
        _blobShadow = _thief.GetComponent<BlobShadow>();
        // OnEnable runs on every enable, so the timer and flags are reset here for reuse.
        _despawnTimer = 0.0f;

        _started = false;
        _despawned = false;

        StartEffect(EffectType.Dig);
    }

    protected void Update() {
        if (_thief == null) {
            Brameren.Debug.LogErrorf(this, "GroundhogGadget: {0} has no thief?! {1}", this, _currentEffect);
            return;
        }

        ThiefFlags thiefFlags = _thief.flags;

        switch (_currentEffect) {
            case EffectType.Dig:
                // _started latches once the thief is groundhogging, so Dig does not jump to Emerge
                // before the thief has entered that state.
                if (_thief.isGroundHoggin) _started = true;
                if (_started) {
                    if (((1 << 17) & (int)thiefFlags) != 0) {
                        StartEffect(EffectType.Travel); 
                    } else if (_thief.isGroundHoggin == false || _thief.knockoutState != Thief.KNOCKOUT_NONE) {
                        StartEffect(EffectType.Emerge);
                    } 
                }
                break;
            case EffectType.Travel:
                // Both branches end in Emerge; bit 18 or leaving the game is checked first.
                if (((1 << 18) & (int)thiefFlags) != 0 || _thief.inGame == false) {
                    StartEffect(EffectType.Emerge);
                } else if (_thief.isGroundHoggin == false || _thief.knockoutState != Thief.KNOCKOUT_NONE) {
                    StartEffect(EffectType.Emerge);
                }
                break;
            case EffectType.Emerge:
                _despawnTimer += Time.deltaTime;
                // _despawned keeps DestroyAttachment to one call while Update keeps running until
                // the object goes away.
                if (1.5f < _despawnTimer && !_despawned) {
                    _despawned = true;
                    _thief.DestroyAttachment(gameObject);
                }
                break;
        }
    }
    
    private void StartEffect(EffectType effect) {
        // Without a thief nothing changes, including _currentEffect.
        if (null != _thief) {
            ParticleSystem top = null, middle = null, bottom = null;

            switch (effect) {
                case EffectType.Dig:
                    // A hidden thief gets no new particles, but the other two systems are still
                    // stopped.
                    if (_thief.isVisible) top = _digParticles;
                    middle = _particles;
                    bottom = _emergeParticles;
                    spotEffect.CueInWithName("dig");
                    break;
                case EffectType.Travel:
                    top = _particles;
                    middle = _digParticles;
                    bottom = _emergeParticles;
                    spotEffect.CueInWithName("walk");
                    break;
                case EffectType.Emerge:
                    if (_thief.isVisible) top = _emergeParticles;
                    middle = _digParticles;
                    bottom = _particles;
                    spotEffect.CueInWithName("emerge");
                    break;
            }
            if (_blobShadow != null && _blobShadow.enabled != (effect != EffectType.Travel)) {
                _blobShadow.enabled = (effect != EffectType.Travel);
            }
            if (top != null) top.Play();
            if (middle != null) middle.Stop();
            if (bottom != null) bottom.Stop();

            _currentEffect = effect;
        }
    }
}
