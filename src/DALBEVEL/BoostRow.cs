/*
 * Fills one row of a boost list. Initialise picks a localized caption format and an icon by boost
 * type, writes the power as a whole percentage, and shows the remaining time. Update then
 * refreshes that time every UpdateRemainingPeriod seconds. A boost with zero power has its
 * remaining time hidden.
 */
using static DailyRewards;
using Brameren;
using System;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace DALBEVEL {
  public class BoostRow : MonoBehaviour {
    /// <summary>
    /// Seconds between refreshes of the remaining-time text, which only shows hours and minutes.
    /// </summary>
    private const float UpdateRemainingPeriod = 60f;

    public Image _icon;
    public Text _caption;
    public Text _remainingTime;

    [Header("Icons")]
    public Sprite _boostTypeCash;
    public Sprite _boostTypeXP;
    public Sprite _boostTypeHealth;
    public Sprite _boostTypeDamage;
    public Sprite _boostTypeStamina;

    private Boost _boost;
    private float _updateTimer;

    private static string GetChallengeText(string key) {
      return TextBible.instance.GetText("challenge_screen", key);
    }

    public void Initialise(Boost boost) {
      _boost = boost;

      BoostType type = boost.Type;
      Sprite icon = null;
      string format = null;
      switch (type) {
        case BoostType.Cash:
          format = @"FMT_BOOST_CASH"; icon = _boostTypeCash; break;
        case BoostType.XP:
          format = @"FMT_BOOST_XP"; icon = _boostTypeXP; break;
        case BoostType.Health:
          format = @"FMT_BOOST_HEALTH"; icon = _boostTypeHealth; break;
        case BoostType.Damage:
          format = @"FMT_BOOST_DAMAGE"; icon = _boostTypeDamage; break;
        case BoostType.Stamina:
          format = @"FMT_BOOST_STAMINA"; icon = _boostTypeStamina; break;

        // An unknown type leaves format and icon null, so the caption keeps its previous text and
        // the icon sprite is cleared.
        default: Debug.LogErrorFormat("Unsupported boost type '{0}'", type); break;
      }

      if (null != format) {
        format = GetChallengeText(format);
        float percentage = boost.Power;
        // Power is a fraction, so a power of 0.25 is passed to the format as 25.
        _caption.text = string.Format(format, Mathf.RoundToInt(percentage * 100f));
      }

      _icon.sprite = icon;
      _remainingTime.gameObject.SetActive(true);
      UpdateRemainingTime();
      _updateTimer = UpdateRemainingPeriod;
    }

    private void UpdateRemainingTime() {
      // A boost with no power has no countdown: the time text is hidden and nothing is computed.
      if (Mathf.Approximately(0f, _boost.Power)) {
        _remainingTime.gameObject.SetActive(false);
        _updateTimer = float.MaxValue;
        return;
      }

      DateTime now = TimeHelper.nowDT;
      TimeSpan timeRemaining;
      if (_boost.IsValid(now)) {
        timeRemaining = _boost.ExpiresOn - now;
      }
      else {
        // An expired or otherwise invalid boost shows zero hours and zero minutes.
        timeRemaining = new TimeSpan(0L);
      }

      string format = GetChallengeText(@"FMT_LESS_THAN_ONE_DAY");
      // Hours come from TotalHours, so 1 day, 2 hours and 5 minutes displays as 26 and 5.
      _remainingTime.text = string.Format(format, (int)timeRemaining.TotalHours, timeRemaining.Minutes);
    }

    protected void Update() {
      _updateTimer -= Time.deltaTime;
      // Nothing refreshes until Initialise has supplied a boost.
      if ((null != _boost) && (0f >= _updateTimer)) {
        UpdateRemainingTime();
        _updateTimer = UpdateRemainingPeriod;
      }
    }
  }
}
