/* Stand-in for kernel32's AttachConsole, which Mono lacks: Program.Cli and Program.ServerCli call it
   before anything else. Loaded with LD_PRELOAD, Mono finds it inside its own process. On Linux the
   process already writes to its terminal, so there is nothing to attach and it reports success. */
int AttachConsole(int pid) { (void)pid; return 1; }
