using StardewValley;
using Xunit;

namespace CFighters.Tests
{
    public class StartTests
    {
        [Fact]
        public void CfightersCommandOpensTheTitleMenu()
        {
            Host.Run("cfighters");
            Host.StepUntil(() => Host.Minigame != null && Host.Minigame.hasInit);
            Assert.NotNull(Game1.currentMinigame);
        }
    }
}
