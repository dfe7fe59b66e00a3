using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Reads the chosen voice and sound-set skills for the local player and
    // plays the personality lines: a greeting at spawn, a groan on heavy
    // damage, lines at combos, gloats on boss and elite kills, and a line at
    // death.
    internal sealed class HalLoadout : MonoBehaviour
    {
        private const float ReadDelay = 0.5f;     // the loadout settles after SetUp
        private const float SpawnLineDelay = 1.5f;
        private const float HurtFraction = 0.12f;  // a fight's worth, not every poke
        private const float FreshFightSeconds = 20f;   // quiet this long counts as fresh aggro

        private CharacterBody body;
        private HealthComponent health;
        private FreeflowController freeflow;
        private float startTime;
        private bool applied;
        private bool local;
        private bool spoke;
        private bool dead;
        private float lastHealth;
        private float lastCombat = -99f;
        private int lastCombo;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            health = body != null ? body.healthComponent : null;
            freeflow = GetComponent<FreeflowController>();
            startTime = Time.time;
        }

        private void Update()
        {
            if (body == null)
            {
                return;
            }
            if (!applied)
            {
                if (Time.time - startTime < ReadDelay)
                {
                    return;
                }
                applied = true;
                // Only the owning player's body speaks. Other copies turn themselves off, and
                // Update stops there.
                local = body.hasEffectiveAuthority && body.isPlayerControlled;
                if (!local)
                {
                    enabled = false;
                    return;
                }
                GenericSkill voiceSkill = body.skillLocator != null ? body.skillLocator.FindSkill("GreenLanternVoice") : null;
                GenericSkill soundSetSkill = body.skillLocator != null ? body.skillLocator.FindSkill("GreenLanternSoundSet") : null;
                HalVoice.Enabled = voiceSkill != null && voiceSkill.skillDef == GreenLanternSkills.VoiceKyle;
                HalVoice.Pack = HalVoice.Enabled ? "KyleChandler" : null;
                RingAudio.CorpsSounds = soundSetSkill != null && soundSetSkill.skillDef == GreenLanternSkills.SoundsCorps;
                // Starts from current health so the first frame is not read as a big hit.
                lastHealth = health != null ? health.combinedHealth : 0f;
                // Subscribed only for the local body, which is why OnDestroy unsubscribes only
                // under local.
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
                Plugin.ModLogger.LogInfo($"Green Lantern loadout: voice={HalVoice.Pack ?? (HalVoice.Enabled ? "Hal Jordan" : "none")}, sounds={(RingAudio.CorpsSounds ? "Corps" : "classic")}, primary={body.skillLocator?.primary?.skillDef?.skillName}, secondary={body.skillLocator?.secondary?.skillDef?.skillName}, special={body.skillLocator?.special?.skillDef?.skillName}.");
            }
            if (!spoke && Time.time - startTime >= SpawnLineDelay)
            {
                spoke = true;
                HalVoice.Play("Voice_Spawn", 1f, 0f);
            }
            if (health != null)
            {
                if (!health.alive)
                {
                    if (!dead)
                    {
                        dead = true;
                        HalVoice.Force("Voice_Death");
                    }
                    return;
                }
                float currentHealth = health.combinedHealth;
                // Compares the loss in a single frame, so a 12% chunk of 1000 total is 120 at
                // once; slow bleeding never counts.
                if (lastHealth - currentHealth > health.fullCombinedHealth * HurtFraction)
                {
                    HalVoice.Play("Voice_Hurt", 0.75f, 5f);
                }
                lastHealth = currentHealth;
            }
            if (freeflow != null)
            {
                int combo = freeflow.Combo;
                // Fires only on crossing the threshold, not each frame while above it.
                if (combo >= 20 && lastCombo < 20)
                {
                    HalVoice.Play("Voice_Cool", 1f, 60f);
                }
                else if (combo >= 3 && lastCombo < 3 && Time.time - lastCombat > FreshFightSeconds)
                {
                    // A fresh fight: the first combo after a quiet spell.
                    HalVoice.Play("Voice_Aggro", 0.6f, 25f);
                }
                // A combo's end stamps the fight (stamping while it runs would hide the quiet spell
                // before it), so Aggro needs 20 quiet seconds before it fires again.
                if (combo == 0 && lastCombo > 0)
                {
                    lastCombat = Time.time;
                }
                lastCombo = combo;
            }
        }

        // Always gloats over champions and bosses, sometimes over elites, says
        // nothing for other kills.
        private void OnCharacterDeath(DamageReport report)
        {
            CharacterBody victim = report?.victimBody;
            // Only this body's own kills count.
            if (report == null || report.attackerBody != body || victim == null)
            {
                return;
            }
            if (victim.isChampion || victim.isBoss)
            {
                HalVoice.Play("Voice_Gloat", 1f, 10f);
            }
            else if (victim.isElite)
            {
                HalVoice.Play("Voice_Gloat", 0.5f, 25f);
            }
        }

        private void OnDestroy()
        {
            if (local)
            {
                GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
                // Resets the shared static state so the next character starts silent and on
                // classic sounds.
                HalVoice.Enabled = false;
                RingAudio.CorpsSounds = false;
            }
        }
    }
}
