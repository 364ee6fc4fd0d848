/*
 * Three tests start the game in the BlockvilleMainMenu scene with Play.Start and then drive the
 * game's classes directly. The first saves a key rebinding and reads it back, the second prepares
 * one piece for breaking twice, and the third has a street prop hit by car bounds and later
 * rebuilt. GameHost commands such as "frames" and "wait" advance simulated time between the
 * checks.
 */
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    /// <summary>The rules the breaking and rebinding jobs rest on, through the game's own classes.</summary>
    public class BreakAndBindingTests
    {
        [Fact]
        public void ARebindingIsSavedReadBackAndResetToTheDefaults()
        {
            Play.Start("--scene", "BlockvilleMainMenu");
            BlockvilleInputBindings.Set(BlockvilleInputBindings.Action.Jump, KeyCode.J);
            // Reload drops the cached values, so the Get below passes only if Set wrote the key
            // into the prefs file.
            PlayerPrefs.Reload();
            Assert.Equal(KeyCode.J, BlockvilleInputBindings.Get(BlockvilleInputBindings.Action.Jump));
            Assert.Equal("JUMP  :  J", BlockvilleInputBindings.Label(BlockvilleInputBindings.Action.Jump) + "  :  " + BlockvilleInputBindings.KeyLabel(KeyCode.J));
            Input.SetKey(KeyCode.Space, true);
            // Space is held, but Jump is now bound to J, so Held must report false.
            Assert.False(BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.Jump));
            BlockvilleInputBindings.ResetAll();
            PlayerPrefs.Reload();
            Assert.Equal(KeyCode.Space, BlockvilleInputBindings.Get(BlockvilleInputBindings.Action.Jump));
            Assert.True(BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.Jump));
            Assert.Equal("LMB", BlockvilleInputBindings.KeyLabel(BlockvilleInputBindings.Get(BlockvilleInputBindings.Action.LeftHand)));
        }

        [Fact]
        public void ABrokenPieceBrokenTwiceGetsItsAuthoredLayersBack()
        {
            Play.Start("--scene", "BlockvilleMainMenu");
            GameObject piece = new GameObject("Arm") { layer = 5 };
            GameObject hand = new GameObject("Hand") { layer = 7 };
            hand.transform.SetParent(piece.transform, false);
            Rigidbody body = piece.AddComponent<Rigidbody>();
            BlockvilleBrokenPiece.Prepare(piece, body);
            // A second Prepare must not record the layers it already changed as the authored ones,
            // and RestoreLayers below checks that 5 and 7 come back.
            BlockvilleBrokenPiece.Prepare(piece, body);
            Assert.Equal(2, hand.layer);
            piece.GetComponent<BlockvilleBrokenPiece>().RestoreLayers();
            Assert.Equal(5, piece.layer);
            Assert.Equal(7, hand.layer);
        }

        [Fact]
        public void AStreetPropBreaksOnceIgnoresASecondHitAndRebuilds()
        {
            GameHost host = Play.Start("--scene", "BlockvilleMainMenu");
            BreakableStreetProp snowman = new GameObject("Snowman").AddComponent<BreakableStreetProp>();
            Transform head = Placeholders.Part("Head", snowman.transform, new Vector3(0f, 1.5f, 0f), Vector3.one * 0.6f).transform;
            Placeholders.Part("Base", snowman.transform, new Vector3(0f, 0.5f, 0f), Vector3.one);
            host.Execute("frames 1");
            // Car bounds centred five units away on x do not reach the snowman, so it stays whole.
            snowman.CheckCarBounds(new Bounds(new Vector3(5f, 0.5f, 0f), Vector3.one), Vector3.right * 10f);
            Assert.False(snowman.IsBroken);
            snowman.CheckCarBounds(new Bounds(new Vector3(-0.8f, 0.5f, 0f), Vector3.one), Vector3.right * 10f);
            // One of these two calls breaks the prop and the other finds it already broken, and a
            // BreakCount of 1 shows that only one break was counted.
            snowman.BreakApart(Vector3.right * 10f);
            Assert.True(snowman.IsBroken);
            Assert.Equal(1, snowman.BreakCount);
            host.Execute("wait 1");
            // After one simulated second the head is no longer a child of the snowman.
            Assert.Null(head.parent);
            host.Execute("wait 5");
            // Five more seconds let the rebuild finish, with the head back under the snowman at
            // its authored local position.
            Assert.False(snowman.IsBroken);
            Assert.Equal(1, snowman.RebuildCount);
            Assert.Equal(snowman.transform, head.parent);
            Assert.Equal(new Vector3(0f, 1.5f, 0f), head.localPosition);
        }
    }
}
