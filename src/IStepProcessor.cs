/// <summary>
/// Takes save and stage data once, then offers three worker-step hooks.
/// </summary>
public interface IStepProcessor
{
    void Initialize(IdleGameSave saveData, GridIdleGame.StageData currentStageData);
    void BeforeWorkerPrepareStep();
    void BeforeWorkerStepStart();
    void BeforeWorkerPostStep();
}
