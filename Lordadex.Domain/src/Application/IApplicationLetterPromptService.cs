
/*
 * Supplies letter prompts: a language-specific system instruction and a user prompt built from
 * context, selected competences and draft state.
 */
namespace Lordadex.Domain.Application;

public interface IApplicationLetterPromptService
{
    string GetSystemInstruction(string language);

    string BuildUserPrompt(
        ApplicationLetterSuggestionContext context,
        IReadOnlyList<ApplicationLetterCompetenceOption> selectedCompetence,
        ApplicationLetterDraftState state);
}
