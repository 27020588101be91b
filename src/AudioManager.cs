/*
 * Plays background music on two swappable sources so it can crossfade, plays one-shot effects on a
 * shared source, and plays other clips on Channel objects that each own a new GameObject. Every
 * audible volume is a base level multiplied by a global music or SFX multiplier. Changing a
 * multiplier rewrites the music source and every registered channel, then raises that multiplier's
 * UnityEvent. Music fades are DOTween tweens given the manager as their id, and ChangeMusic kills
 * them. Channel fades use the channel as their id instead. Channels stay tracked in a HashSet
 * until they are destroyed, and PauseAllChannels queues the ones it pauses for UnpauseAllChannels.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Wraps one AudioSource and keeps its unscaled base volume apart from the global multiplier.
    /// This lets a multiplier change be applied again without losing the current fade level.
    /// </summary>
    public class Channel
    {
        public AudioSource audioSource;
        public float baseVolume { get; private set; }
        /// <summary>
        /// The flag given to the constructor picks the multiplier: non-SFX channels follow the
        /// music multiplier, and SFX channels follow the SFX one.
        /// </summary>
        public float volumeMultiplier
        {
            get
            {
                if (!_isSFX) return _audioManager._musicVolumeMultiplier;
                else return _audioManager.SFXVolumeMultiplier;
            }
        }

        AudioManager _audioManager;
        bool _isSFX;
        Coroutine _fadeCoroutine;

        public Channel(AudioManager audioManager, bool isSFX)
        {
            _audioManager = audioManager;
            _isSFX = isSFX;
        }

        /// <summary>
        /// Stops the previous fade coroutine and kills the previous tween for this channel before
        /// starting a new one, so two fades never write baseVolume together.
        /// </summary>
        public void FadeVolume(float volume, float time, Action onComplete = null)
        {
            if (_fadeCoroutine != null)
            {
                _audioManager.StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }
            DOTween.Kill(this);
            _fadeCoroutine = _audioManager.StartCoroutine(_FadeVolume(volume, time, onComplete));
        }

        /// <summary>
        /// The tween runs baseVolume to volume and applies the multiplier on every write. It is
        /// tagged with the channel, so a later FadeVolume kills it.
        /// </summary>
        IEnumerator _FadeVolume(float volume, float time, Action onComplete)
        {
            // If time is 0 or less, the volume is set at once, and onComplete runs after a
            // zero-second wait.
            if (time > 0)
            {
                DOTween.To(() => baseVolume, value =>
                {
                    baseVolume = value;
                    UpdateCurrentVolume();
                }, volume, time).SetId(this);
            }
            else
            {
                baseVolume = volume;
                UpdateCurrentVolume();
            }
            // The handle is cleared before the wait. A later FadeVolume during the wait therefore
            // does not stop this coroutine, and its onComplete still fires.
            _fadeCoroutine = null;
            if (onComplete != null)
            {
                yield return new WaitForSeconds(time);
                onComplete();
            }
        }

        /// <summary>
        /// Sets a new base volume without a tween and applies the current multiplier. For example,
        /// 0.8 with an SFX multiplier of 0.5 gives a source volume of 0.4.
        /// </summary>
        public void UpdateCurrentVolume(float newVolume)
        {
            baseVolume = newVolume;
            UpdateCurrentVolume();
        }

        public void UpdateCurrentVolume()
        {
            // Does nothing once the source has been destroyed.
            if (audioSource != null) audioSource.volume = baseVolume * volumeMultiplier;
        }

        public void Destroy()
        {
            _audioManager.DestroyChannel(this);
        }
    }

    [SerializeField] AudioSource _musicPlayer;
    /// <summary>
    /// The two music sources swap roles on each crossfade. _musicPlayer always holds the source
    /// renamed "Background music".
    /// </summary>
    [SerializeField] AudioSource _crossFadeMusicPlayer;
    [SerializeField] AudioSource _soundPlayer;

    public AudioSource soundPlayer => _soundPlayer;

    public HashSet<Channel> channels { get; } = new HashSet<Channel>();

    public UnityEvent<float> onMusicVolumeMultiplierChanged;
    public UnityEvent<float> onSFXVolumeMultiplierChanged;

    public float baseMusicVolume { get; set; } = 1f;

    private float _musicVolumeMultiplier = 1f;
    /// <summary>
    /// Starts at 0.5, the same value ToggleSFXVolume restores when enabled.
    /// </summary>
    private float _SFXVolumeMultiplier = 0.5f;

    Queue<Channel> _pausedChannels = new Queue<Channel>();

    public float musicVolumeMultiplier
    {
        get => _musicVolumeMultiplier;

        set
        {
            _musicVolumeMultiplier = value;
            UpdateMusicVolume();
            foreach(var channel in channels)
            {
                channel.UpdateCurrentVolume();
            }
            onMusicVolumeMultiplierChanged.Invoke(_musicVolumeMultiplier);
        }
    }

    public float SFXVolumeMultiplier
    {
        get => _SFXVolumeMultiplier;

        set
        {
            _SFXVolumeMultiplier = value;
            _soundPlayer.volume = _SFXVolumeMultiplier;
            foreach (var channel in channels)
            {
                channel.UpdateCurrentVolume();
            }
            onSFXVolumeMultiplierChanged.Invoke(_SFXVolumeMultiplier);
        }
    }

    public AudioClip currentMusic => _musicPlayer.clip;

    public void ToggleSFXVolume(bool enabled)
    {
        // The setter has already raised onSFXVolumeMultiplierChanged, so listeners receive this
        // change twice.
        SFXVolumeMultiplier = enabled ? 0.5f : 0;
        onSFXVolumeMultiplierChanged.Invoke(SFXVolumeMultiplier);
    }

    public void ToggleMusicVolume(bool enabled)
    {
        musicVolumeMultiplier = enabled ? 1 : 0;
        onMusicVolumeMultiplierChanged.Invoke(musicVolumeMultiplier);
    }


    public void ClearAllSoundsAndMusic()
    {
        DestroyAllChannels();
        StopMusic(0);
    }

    public void ChangeMusic(AudioClip music, float volume = 1, float crossFadeTime = 0)
    {
        // If the same clip is requested again, it is stopped first so that Play below restarts it
        // from the beginning.
        if(music == currentMusic)
        {
            _musicPlayer.Stop();
        }
        // Completes any running music fade or crossfade tweened with this id before a new one
        // begins, so an old crossfade player ends silent.
        DOTween.Kill(this, true);
        if (crossFadeTime > 0)
        {
            // The old music keeps playing on the source that becomes the crossfade player while it
            // fades to 0, and the new clip starts on the other source.
            var tempMusic = _musicPlayer;
            _musicPlayer = _crossFadeMusicPlayer;
            _musicPlayer.name = "Background music";
            _crossFadeMusicPlayer = tempMusic;
            _crossFadeMusicPlayer.name = "Crossfade music";
            _crossFadeMusicPlayer.DOFade(0, crossFadeTime).OnComplete(() => _crossFadeMusicPlayer.volume = 0).SetId(this);
        }
        // Channels run their fade and timed-destroy coroutines on this manager, so this call also
        // stops those coroutines.
        StopAllCoroutines();
        _musicPlayer.clip = music;
        if (crossFadeTime > 0)
        {
            _musicPlayer.volume = 0;
            // The tween starts at the source volume of 0 and writes baseMusicVolume, so the
            // audible level stays base times multiplier. For example, a target of 1 with a
            // multiplier of 0 stays silent.
            DOTween.To(() => _musicPlayer.volume, (value) =>
            {
                baseMusicVolume = value;
                UpdateMusicVolume();
            }, volume, crossFadeTime).SetId(this);
        }
        else
        {
            baseMusicVolume = volume;
            UpdateMusicVolume();
        }
        _musicPlayer.Play();
    }

    public void PlaySoundOneShot(AudioClip clip, float volume = 1)
    {
        // _soundPlayer.volume holds the SFX multiplier, so one-shots are scaled by it once.
        _soundPlayer.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// The clip must not be null, because its name is used for the new GameObject. The channel
    /// starts at base volume 1, scaled by the matching multiplier.
    /// </summary>
    public Channel CreateNewChannel(AudioClip audioClip, bool isSFX, bool autoPlay = true, bool destroyAfterClipLength = false)
    {
        var channel = new Channel(this, isSFX);
        channels.Add(channel);
        channel.audioSource = new GameObject(audioClip.name).AddComponent<AudioSource>();
        channel.audioSource.clip = audioClip;
        channel.UpdateCurrentVolume(1);
        if (channel.audioSource != null & autoPlay)
        {
            channel.audioSource.Play();
        }
        // The delay is the clip's length, read when the coroutine first runs.
        if (destroyAfterClipLength) StartCoroutine(DestroyChannelDelay(channel));
        return channel;
    }

    IEnumerator DestroyChannelDelay(Channel channel)
    {
        yield return new WaitForSeconds(channel.audioSource.clip.length);
        DestroyChannel(channel); 
    }

    /// <summary>
    /// Both steps check first, so destroying a channel that is already untracked or already
    /// sourceless is tolerated.
    /// </summary>
    public void DestroyChannel(Channel channel)
    {
        if (channels.Contains(channel))
        {
            channels.Remove(channel);
        }

        if (channel.audioSource != null)
        {
            Destroy(channel.audioSource.gameObject);
        }
    }

    public void DestroyAllChannels()
    {
        // Copies the channels into a queue first, because DestroyChannel removes from channels and
        // changing a HashSet while enumerating it throws.
        Queue<Channel> toRemoveChannels = new Queue<Channel>();
        foreach (var channel in channels)
        {
            toRemoveChannels.Enqueue(channel);
        }
        while(toRemoveChannels.Count > 0)
        {
            DestroyChannel(toRemoveChannels.Dequeue());
        }
        channels.Clear();
    }

    public void StopMusic(float time)
    {
        if (time > 0)
        {
            // The fade uses the manager as its id, so a ChangeMusic during the fade completes it
            // early. That runs OnComplete, which stops the source and clears its clip.
            _musicPlayer.DOFade(0, time).SetId(this).OnComplete(() =>
            {
                _musicPlayer.Stop();
                _musicPlayer.clip = null;
            });
        }
        else
        {
            _musicPlayer.Stop();
            _musicPlayer.clip = null;
        }
    }

    /// <summary>
    /// The tween starts from the source's audible volume, which already includes the multiplier.
    /// For example, a base of 1 with a multiplier of 0.5 starts the fade from 0.5.
    /// </summary>
    public void FadeMusicVolume(float volume, float time)
    {
        if (time > 0)
        {
            DOTween.To(() => _musicPlayer.volume, (value) =>
            {
                baseMusicVolume = value;
                UpdateMusicVolume();
            }, volume, time).SetId(this);
        }
        else
        {
            baseMusicVolume = volume;
            UpdateMusicVolume();
        }
    }

    /// <summary>
    /// Affects only the current music source, not channels or the crossfade source.
    /// </summary>
    public void PauseMusic()
    {
        _musicPlayer.Pause();
    }

    public void ResumeMusic()
    {
        _musicPlayer.UnPause();
    }

    void UpdateMusicVolume()
    {
        _musicPlayer.volume = baseMusicVolume * _musicVolumeMultiplier;
    }

    /// <summary>
    /// Queues only channels that are actually playing, so unpausing never starts a channel that was
    /// stopped.
    /// </summary>
    public void PauseAllChannels()
    {
        foreach (var channel in channels)
        {
            if (channel.audioSource != null && channel.audioSource.isPlaying)
            {
                channel.audioSource.Pause();
                _pausedChannels.Enqueue(channel);
            }
        }
    }

    public void UnpauseAllChannels()
    {
        while (_pausedChannels.Count > 0)
        {
            // A channel destroyed while paused leaves a destroyed source here, which is skipped.
            var channelSource = _pausedChannels.Dequeue().audioSource;
            if (channelSource != null)
            {
                channelSource.UnPause();
            }
        }
    }
}
