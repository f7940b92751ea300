// Stand-in for a gamepad (not a real device): attaches SDL2's virtual game controller, which
// MonoGame's GamePad reads as any other pad, and holds its buttons for the console's `pad` command.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace HostStub
{
    public static class VirtualPad
    {
        /// <summary>The virtual controller's buttons in SDL_GameControllerButton order.</summary>
        private static readonly string[] buttonNames = { "A", "B", "X", "Y", "Back", "Guide", "Start", "LeftStick", "RightStick", "LeftShoulder", "RightShoulder", "DPadUp", "DPadDown", "DPadLeft", "DPadRight" };

        private delegate int AttachVirtual(int type, int axes, int buttons, int hats);
        private delegate IntPtr Open(int deviceIndex);
        private delegate int SetVirtualButton(IntPtr joystick, int button, byte value);
        private delegate int DetachVirtual(int deviceIndex);

        private static IntPtr sdl;
        private static int deviceIndex = -1;
        private static IntPtr joystick;
        private static int heldButton = -1;
        private static double heldSeconds;

        /// <summary>
        /// `pad &lt;button&gt; [seconds]` attaches the pad on first use and holds that button for the
        /// given time (a few frames when none is given); `pad off` detaches it.
        /// </summary>
        public static void Command(string[] args)
        {
            int button = args.Length == 0 ? -1 : Array.FindIndex(buttonNames, n => n.Equals(args[0], StringComparison.OrdinalIgnoreCase));
            if (args.Length > 0 && args[0] == "off")
                Detach();
            else if (button < 0)
                Console.WriteLine($"[host] Usage: pad <{string.Join("|", buttonNames)}> [seconds] | pad off");
            else
            {
                if (deviceIndex < 0)
                {
                    deviceIndex = Sdl<AttachVirtual>("SDL_JoystickAttachVirtual")(1, 6, buttonNames.Length, 0);
                    joystick = Sdl<Open>("SDL_JoystickOpen")(deviceIndex);
                    Console.WriteLine($"[host] Virtual pad attached as device {deviceIndex}.");
                }
                Release();
                heldButton = button;
                heldSeconds = args.Length > 1 ? double.Parse(args[1]) : 0.1;
                Sdl<SetVirtualButton>("SDL_JoystickSetVirtualButton")(joystick, button, 1);
            }
        }

        /// <summary>Lets go of the held button once its time has run out.</summary>
        internal static void Update(GameTime gameTime)
        {
            if (heldButton >= 0 && (heldSeconds -= gameTime.ElapsedGameTime.TotalSeconds) <= 0)
                Release();
        }

        private static void Release()
        {
            if (heldButton >= 0)
                Sdl<SetVirtualButton>("SDL_JoystickSetVirtualButton")(joystick, heldButton, 0);
            heldButton = -1;
        }

        private static void Detach()
        {
            if (deviceIndex < 0)
                return;
            Release();
            Sdl<DetachVirtual>("SDL_JoystickDetachVirtual")(deviceIndex);
            deviceIndex = -1;
            Console.WriteLine("[host] Virtual pad detached.");
        }

        /// <summary>A function of the SDL library MonoGame loaded: its own copy, else the system's.</summary>
        private static T Sdl<T>(string name)
        {
            if (sdl == IntPtr.Zero)
            {
                string own = Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-x64", "native", "libSDL2-2.0.so.0");
                sdl = NativeLibrary.Load(File.Exists(own) ? own : "libSDL2-2.0.so.0");
            }
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(sdl, name));
        }
    }
}
