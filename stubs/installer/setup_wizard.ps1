# Stand-in for the setup wizard, which installs the runtime (.venv) and the model weights.
# The PowerShell stand-in only reports that it was asked to run this file.
