/*
 * Runs a story character's animation cycle, its optional walk between two points, and its reaction
 * to the player. Update counts one timer down every frame. While the character is talking or the
 * player is within 4 units, it stops the NavMeshAgent and turns toward the player. Otherwise a
 * patroller walks between patrolA and patrolB, and a non-patrolling character switches between
 * Idle and Action. SetTalking is called from outside, and the name label is turned to match the
 * main camera.
 */
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace AnimationCity
{
    public sealed class CityStoryNPC : MonoBehaviour
    {
        public string id;
        public string displayName;
        public Animator animator;
        public Transform visual;
        public bool patrol;
        public Vector3 patrolA;
        public Vector3 patrolB;
        public TextMeshPro nameLabel;
        NavMeshAgent agent;
        float timer;
        float actionDuration = 4f;
        bool destinationB;
        bool talking;
        bool action;

        public void SetTalking(bool value)
        {
            talking = value;
            // A non-patrolling character that starts talking plays Action for one clip length;
            // every other case gets a new 7–11 second wait.
            timer = value && !patrol ? actionDuration : Random.Range(7f, 11f);
            if (agent && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = value;
                if (value) agent.ResetPath();
            }
            Play(value && !patrol ? "Action" : "Idle");
        }

        void Start()
        {
            agent = GetComponent<NavMeshAgent>();
            timer = Random.Range(7f, 11f);
            // actionDuration stays at 4 seconds unless the controller has a clip named Action,
            // whose length then replaces it.
            if (animator && animator.runtimeAnimatorController)
                foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                    if (clip.name == "Action") actionDuration = clip.length;
            Play("Idle");
        }

        void Play(string state)
        {
            if (animator) animator.CrossFadeInFixedTime(state, 0.25f);
            // Update reads this flag to decide which state to play next.
            action = state == "Action";
        }

        void Update()
        {
            CityStoryDemo story = CityStoryDemo.Instance;
            timer -= Time.deltaTime;
            bool playerNearby = story && story.player && Vector3.Distance(story.player.transform.position, transform.position) < 4f;
            if (talking || playerNearby)
            {
                if (agent && agent.enabled && agent.isOnNavMesh)
                {
                    agent.isStopped = true; agent.ResetPath();
                }
                if (story && story.player)
                {
                    Vector3 direction = story.player.transform.position - transform.position; direction.y = 0;
                    // A squared length of 0.1 is about 0.32 units, so the character skips turning
                    // when the player is almost on top of it.
                    if (direction.sqrMagnitude > 0.1f)
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 2f);
                }
                if (patrol && action && !talking) Play("Idle");
                // A talking character goes back to Idle once its Action clip length has run out.
                if (talking && action && timer <= 0) Play("Idle");
            }
            else if (patrol && agent && agent.enabled && agent.isOnNavMesh)
            {
                // A new leg starts only after the last path has ended and the pause has run out.
                // Flipping destinationB alternates the targets, so the first leg goes to patrolB.
                if (!agent.hasPath && !agent.pathPending && timer <= 0)
                {
                    destinationB = !destinationB;
                    agent.isStopped = false;
                    agent.SetDestination(destinationB ? patrolB : patrolA);
                    Play("Action");
                }
                if (agent.hasPath && !agent.pathPending && agent.remainingDistance < 0.15f)
                {
                    // Within 0.15 units of the target, the character stops, idles and waits 4
                    // seconds.
                    agent.ResetPath(); Play("Idle"); timer = 4f;
                }
            }
            if (!patrol && !talking && timer <= 0)
            {
                Play(action ? "Idle" : "Action");
                // Action lasts one clip length and Idle lasts 7–11 seconds, because action already
                // holds the state just played.
                timer = action ? actionDuration : Random.Range(7f, 11f);
            }
            if (nameLabel && Camera.main) nameLabel.transform.rotation = Camera.main.transform.rotation;
        }
    }
}
