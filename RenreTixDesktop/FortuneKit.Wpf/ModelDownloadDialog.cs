/*
 * At start, tells the user where the local AI's model file belongs when it is not there yet. The
 * folder is made so the file can be dropped in; with the model present nothing is shown. The AI
 * features fall back to their offline forms without it, so this is a notice, not a stop.
 */
using System.Windows;
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

public static class ModelDownloadDialog
{
    public static void EnsureModel(LocalAiSettings settings)
    {
        if (settings.ModelExists) return;
        var folder = Path.GetDirectoryName(Path.GetFullPath(settings.ModelPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        MessageBox.Show(
            "ローカルAI（AIアシスタント・鑑定文の仕上げ）のモデルファイルがまだありません。\n\n" +
            "llama.cpp（llama-server）で動く GGUF 形式のモデルを入手し、次の場所に置いてください。\n" +
            settings.ModelPath + "\n\n" +
            "モデルが無いあいだも、AIを使わない機能はそのままお使いいただけます（AIの部分は定型の案内になります）。",
            "ローカルAIのモデル", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
