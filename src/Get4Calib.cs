/*
 * Guides an operator through calibrating a scale with several load cells. The entered gain total
 * is split per device, zero readings are taken with the scale empty, and then an average (AV)
 * reading from every device is captured with a weight at each of four positions. The net readings
 * form a square matrix whose rows are positions and whose columns are devices. Cramer's rule, with
 * determinants from Gaussian elimination, solves for one multiplier per device so that each
 * position's weighted sum equals the gain total. Each button enables the next only on success, so
 * the steps run in a fixed order, and the resulting gain counts are written to each device and
 * then saved.
 */
using System;
using System.Linq;

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FourPortViewer
{
	public class Get4Calib : System.Windows.Forms.Form
	{
		/// <summary>
		/// Every per-device and per-position array below has this length.
		/// </summary>
		private const int m_MaxChannels = 4;
		private Device[] m_Devices = null;
		/// <summary>
		/// Filled by CalculateCoefficients with one multiplier per device, then used to derive
		/// CntG.
		/// </summary>
		private double[] S = null;        //Solution values for simultaneous equations
		/// <summary>
		/// Rows are weight positions and columns are devices; DeterminantMatrixA reduces it in
		/// place, so LoadMatrix must rebuild it before each determinant.
		/// </summary>
		private double[][] A = null;   //Main 4x4 matrix of coefficients
		/// <summary>
		/// Indexed [device][position]; LoadMatrix transposes it into A.
		/// </summary>
		private int[][] CalibMatrix = null;   //Average readings for each device at each weight position
		/// <summary>
		/// Subtracted from every CalibMatrix reading so that A holds net counts above the
		/// empty-scale reading.
		/// </summary>
		private int[] CntZ = null;          //Zero counts for each device
		private int[] CntG = null;          //Gain counts for each device
		/// <summary>
		/// Every entry holds m_AdjustedIncrements once the gain value is accepted.
		/// </summary>
		private int[] Increments = null;          //Increment counts for each device
		/// <summary>
		/// Shared with Pivot: each row swap flips its sign, and DeterminantMatrixA multiplies in
		/// each diagonal entry.
		/// </summary>
		private double PartialDeter;		//Holding place for partial determinants
		/// <summary>
		/// Set by Pivot when no lower row has a usable entry in the pivot column, which ends
		/// elimination with a zero result.
		/// </summary>
		private bool DetEqualsZero;			//Is the determinant 0 so far?
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// The CalibMatrix column that the next part button writes; it is reset to 0 after zeroing
		/// and advanced by parts 1 to 3, so part 4 writes column 3.
		/// </summary>
		private int m_CalibedCell = 0;
		/// <summary>
		/// Magnitudes below this count as zero, both for choosing pivots and for rejecting a
		/// singular matrix.
		/// </summary>
		private double NearlyZero = 1e-15;
		/// <summary>
		/// Per-device share of the entered gain total, computed by integer division.
		/// </summary>
		private int m_AdjustedIncrements = 0;
		private System.Windows.Forms.Button ExitButton;
		private System.Windows.Forms.Timer WaitInitReadyTimer;
		private System.Windows.Forms.Button SaveAllCalib4Button;
		private System.Windows.Forms.Button CalibrateAllPart4Button;
		private System.Windows.Forms.CheckBox CalibrateAllPart4CheckBox;
		private System.Windows.Forms.Button CalibrateAllPart3Button;
		private System.Windows.Forms.CheckBox CalibrateAllPart3CheckBox;
		private System.Windows.Forms.Button CalibrateAllPart2Button;
		private System.Windows.Forms.CheckBox CalibrateAllPart2CheckBox;
		private System.Windows.Forms.Button CalibrateAllPart1Button;
		private System.Windows.Forms.CheckBox CalibrateAllPart1CheckBox;
		private System.Windows.Forms.Button CalibrateAllZeroButton;
		private System.Windows.Forms.CheckBox CalibrateAllZeroDoneCheckBox;
		private System.Windows.Forms.Label GainValueLabel;
		private System.Windows.Forms.TextBox GainValueTextBox;
		private System.Windows.Forms.Button GetGainIncrementsButton;
		private System.Windows.Forms.CheckBox GetGainIncrementsCheckBox;
		private System.Windows.Forms.TextBox InstructionsTextBox;
		private System.Windows.Forms.CheckBox CalibrationSavedCheckBox;

		public Get4Calib(Device[] devices)
		{
			m_Devices = devices;
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Get4Calib));
			this.ExitButton = new System.Windows.Forms.Button();
			this.WaitInitReadyTimer = new System.Windows.Forms.Timer(this.components);
			this.GetGainIncrementsButton = new System.Windows.Forms.Button();
			this.GetGainIncrementsCheckBox = new System.Windows.Forms.CheckBox();
			this.GainValueLabel = new System.Windows.Forms.Label();
			this.GainValueTextBox = new System.Windows.Forms.TextBox();
			this.CalibrateAllPart4Button = new System.Windows.Forms.Button();
			this.CalibrateAllPart4CheckBox = new System.Windows.Forms.CheckBox();
			this.CalibrateAllPart3Button = new System.Windows.Forms.Button();
			this.CalibrateAllPart3CheckBox = new System.Windows.Forms.CheckBox();
			this.CalibrateAllPart2Button = new System.Windows.Forms.Button();
			this.CalibrateAllPart2CheckBox = new System.Windows.Forms.CheckBox();
			this.CalibrateAllPart1Button = new System.Windows.Forms.Button();
			this.CalibrateAllPart1CheckBox = new System.Windows.Forms.CheckBox();
			this.CalibrateAllZeroButton = new System.Windows.Forms.Button();
			this.CalibrateAllZeroDoneCheckBox = new System.Windows.Forms.CheckBox();
			this.SaveAllCalib4Button = new System.Windows.Forms.Button();
			this.InstructionsTextBox = new System.Windows.Forms.TextBox();
			this.CalibrationSavedCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// ExitButton
			// 
			this.ExitButton.Location = new System.Drawing.Point(60, 460);
			this.ExitButton.Name = "ExitButton";
			this.ExitButton.Size = new System.Drawing.Size(114, 23);
			this.ExitButton.TabIndex = 50;
			this.ExitButton.Text = "Exit";
			this.ExitButton.UseVisualStyleBackColor = true;
			this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
			// 
			// WaitInitReadyTimer
			// 
			this.WaitInitReadyTimer.Interval = 300;
			this.WaitInitReadyTimer.Tick += new System.EventHandler(this.WaitInitReadyTimer_Tick);
			// 
			// GetGainIncrementsButton
			// 
			this.GetGainIncrementsButton.Location = new System.Drawing.Point(12, 162);
			this.GetGainIncrementsButton.Name = "GetGainIncrementsButton";
			this.GetGainIncrementsButton.Size = new System.Drawing.Size(145, 23);
			this.GetGainIncrementsButton.TabIndex = 49;
			this.GetGainIncrementsButton.Text = "Use Gain Increments";
			this.GetGainIncrementsButton.UseVisualStyleBackColor = true;
			this.GetGainIncrementsButton.Click += new System.EventHandler(this.GetGainIncrementsButton_Click);
			// 
			// GetGainIncrementsCheckBox
			// 
			this.GetGainIncrementsCheckBox.AutoCheck = false;
			this.GetGainIncrementsCheckBox.AutoSize = true;
			this.GetGainIncrementsCheckBox.Location = new System.Drawing.Point(172, 166);
			this.GetGainIncrementsCheckBox.Name = "GetGainIncrementsCheckBox";
			this.GetGainIncrementsCheckBox.Size = new System.Drawing.Size(52, 17);
			this.GetGainIncrementsCheckBox.TabIndex = 48;
			this.GetGainIncrementsCheckBox.Text = "Done";
			this.GetGainIncrementsCheckBox.UseVisualStyleBackColor = true;
			// 
			// GainValueLabel
			// 
			this.GainValueLabel.AutoSize = true;
			this.GainValueLabel.Location = new System.Drawing.Point(45, 118);
			this.GainValueLabel.Name = "GainValueLabel";
			this.GainValueLabel.Size = new System.Drawing.Size(112, 13);
			this.GainValueLabel.TabIndex = 47;
			this.GainValueLabel.Text = "Total gain Increments:";
			// 
			// GainValueTextBox
			// 
			this.GainValueTextBox.Location = new System.Drawing.Point(172, 115);
			this.GainValueTextBox.Name = "GainValueTextBox";
			this.GainValueTextBox.Size = new System.Drawing.Size(47, 20);
			this.GainValueTextBox.TabIndex = 46;
			this.GainValueTextBox.Text = "2000";
			this.GainValueTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.GainValueTextBox.TextChanged += new System.EventHandler(this.GainValueTextBox_TextChanged);
			this.GainValueTextBox.Leave += new System.EventHandler(this.GainValueTextBox_Leave);
			// 
			// CalibrateAllPart4Button
			// 
			this.CalibrateAllPart4Button.Enabled = false;
			this.CalibrateAllPart4Button.Location = new System.Drawing.Point(12, 372);
			this.CalibrateAllPart4Button.Name = "CalibrateAllPart4Button";
			this.CalibrateAllPart4Button.Size = new System.Drawing.Size(145, 23);
			this.CalibrateAllPart4Button.TabIndex = 43;
			this.CalibrateAllPart4Button.Text = "Calibrate All Part 4";
			this.CalibrateAllPart4Button.UseVisualStyleBackColor = true;
			this.CalibrateAllPart4Button.Click += new System.EventHandler(this.CalibrateAllPart4Button_Click);
			// 
			// CalibrateAllPart4CheckBox
			// 
			this.CalibrateAllPart4CheckBox.AutoCheck = false;
			this.CalibrateAllPart4CheckBox.AutoSize = true;
			this.CalibrateAllPart4CheckBox.Location = new System.Drawing.Point(172, 376);
			this.CalibrateAllPart4CheckBox.Name = "CalibrateAllPart4CheckBox";
			this.CalibrateAllPart4CheckBox.Size = new System.Drawing.Size(52, 17);
			this.CalibrateAllPart4CheckBox.TabIndex = 42;
			this.CalibrateAllPart4CheckBox.Text = "Done";
			this.CalibrateAllPart4CheckBox.UseVisualStyleBackColor = true;
			// 
			// CalibrateAllPart3Button
			// 
			this.CalibrateAllPart3Button.Enabled = false;
			this.CalibrateAllPart3Button.Location = new System.Drawing.Point(12, 330);
			this.CalibrateAllPart3Button.Name = "CalibrateAllPart3Button";
			this.CalibrateAllPart3Button.Size = new System.Drawing.Size(145, 23);
			this.CalibrateAllPart3Button.TabIndex = 41;
			this.CalibrateAllPart3Button.Text = "Calibrate All Part 3";
			this.CalibrateAllPart3Button.UseVisualStyleBackColor = true;
			this.CalibrateAllPart3Button.Click += new System.EventHandler(this.CalibrateAllPart3Button_Click);
			// 
			// CalibrateAllPart3CheckBox
			// 
			this.CalibrateAllPart3CheckBox.AutoCheck = false;
			this.CalibrateAllPart3CheckBox.AutoSize = true;
			this.CalibrateAllPart3CheckBox.Location = new System.Drawing.Point(172, 334);
			this.CalibrateAllPart3CheckBox.Name = "CalibrateAllPart3CheckBox";
			this.CalibrateAllPart3CheckBox.Size = new System.Drawing.Size(52, 17);
			this.CalibrateAllPart3CheckBox.TabIndex = 40;
			this.CalibrateAllPart3CheckBox.Text = "Done";
			this.CalibrateAllPart3CheckBox.UseVisualStyleBackColor = true;
			// 
			// CalibrateAllPart2Button
			// 
			this.CalibrateAllPart2Button.Enabled = false;
			this.CalibrateAllPart2Button.Location = new System.Drawing.Point(12, 288);
			this.CalibrateAllPart2Button.Name = "CalibrateAllPart2Button";
			this.CalibrateAllPart2Button.Size = new System.Drawing.Size(145, 23);
			this.CalibrateAllPart2Button.TabIndex = 39;
			this.CalibrateAllPart2Button.Text = "Calibrate All Part 2";
			this.CalibrateAllPart2Button.UseVisualStyleBackColor = true;
			this.CalibrateAllPart2Button.Click += new System.EventHandler(this.CalibrateAllPart2Button_Click);
			// 
			// CalibrateAllPart2CheckBox
			// 
			this.CalibrateAllPart2CheckBox.AutoCheck = false;
			this.CalibrateAllPart2CheckBox.AutoSize = true;
			this.CalibrateAllPart2CheckBox.Location = new System.Drawing.Point(172, 292);
			this.CalibrateAllPart2CheckBox.Name = "CalibrateAllPart2CheckBox";
			this.CalibrateAllPart2CheckBox.Size = new System.Drawing.Size(52, 17);
			this.CalibrateAllPart2CheckBox.TabIndex = 38;
			this.CalibrateAllPart2CheckBox.Text = "Done";
			this.CalibrateAllPart2CheckBox.UseVisualStyleBackColor = true;
			// 
			// CalibrateAllPart1Button
			// 
			this.CalibrateAllPart1Button.Enabled = false;
			this.CalibrateAllPart1Button.Location = new System.Drawing.Point(12, 246);
			this.CalibrateAllPart1Button.Name = "CalibrateAllPart1Button";
			this.CalibrateAllPart1Button.Size = new System.Drawing.Size(145, 23);
			this.CalibrateAllPart1Button.TabIndex = 37;
			this.CalibrateAllPart1Button.Text = "Calibrate All Part 1";
			this.CalibrateAllPart1Button.UseVisualStyleBackColor = true;
			this.CalibrateAllPart1Button.Click += new System.EventHandler(this.CalibrateAllPart1Button_Click);
			// 
			// CalibrateAllPart1CheckBox
			// 
			this.CalibrateAllPart1CheckBox.AutoCheck = false;
			this.CalibrateAllPart1CheckBox.AutoSize = true;
			this.CalibrateAllPart1CheckBox.Location = new System.Drawing.Point(172, 250);
			this.CalibrateAllPart1CheckBox.Name = "CalibrateAllPart1CheckBox";
			this.CalibrateAllPart1CheckBox.Size = new System.Drawing.Size(52, 17);
			this.CalibrateAllPart1CheckBox.TabIndex = 36;
			this.CalibrateAllPart1CheckBox.Text = "Done";
			this.CalibrateAllPart1CheckBox.UseVisualStyleBackColor = true;
			// 
			// CalibrateAllZeroButton
			// 
			this.CalibrateAllZeroButton.Enabled = false;
			this.CalibrateAllZeroButton.Location = new System.Drawing.Point(12, 204);
			this.CalibrateAllZeroButton.Name = "CalibrateAllZeroButton";
			this.CalibrateAllZeroButton.Size = new System.Drawing.Size(145, 23);
			this.CalibrateAllZeroButton.TabIndex = 35;
			this.CalibrateAllZeroButton.Text = "Calibrate All Zero";
			this.CalibrateAllZeroButton.UseVisualStyleBackColor = true;
			this.CalibrateAllZeroButton.Click += new System.EventHandler(this.CalibrateAllZeroButton_Click);
			// 
			// CalibrateAllZeroDoneCheckBox
			// 
			this.CalibrateAllZeroDoneCheckBox.AutoCheck = false;
			this.CalibrateAllZeroDoneCheckBox.AutoSize = true;
			this.CalibrateAllZeroDoneCheckBox.Location = new System.Drawing.Point(172, 208);
			this.CalibrateAllZeroDoneCheckBox.Name = "CalibrateAllZeroDoneCheckBox";
			this.CalibrateAllZeroDoneCheckBox.Size = new System.Drawing.Size(52, 17);
			this.CalibrateAllZeroDoneCheckBox.TabIndex = 34;
			this.CalibrateAllZeroDoneCheckBox.Text = "Done";
			this.CalibrateAllZeroDoneCheckBox.UseVisualStyleBackColor = true;
			// 
			// SaveAllCalib4Button
			// 
			this.SaveAllCalib4Button.Enabled = false;
			this.SaveAllCalib4Button.Location = new System.Drawing.Point(12, 414);
			this.SaveAllCalib4Button.Name = "SaveAllCalib4Button";
			this.SaveAllCalib4Button.Size = new System.Drawing.Size(145, 23);
			this.SaveAllCalib4Button.TabIndex = 33;
			this.SaveAllCalib4Button.Text = "Save Calibration";
			this.SaveAllCalib4Button.UseVisualStyleBackColor = true;
			this.SaveAllCalib4Button.Click += new System.EventHandler(this.SaveAllCalib4Button_Click);
			// 
			// InstructionsTextBox
			// 
			this.InstructionsTextBox.AcceptsReturn = true;
			this.InstructionsTextBox.AcceptsTab = true;
			this.InstructionsTextBox.BackColor = System.Drawing.Color.White;
			this.InstructionsTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.InstructionsTextBox.HideSelection = false;
			this.InstructionsTextBox.Location = new System.Drawing.Point(12, 15);
			this.InstructionsTextBox.Multiline = true;
			this.InstructionsTextBox.Name = "InstructionsTextBox";
			this.InstructionsTextBox.Size = new System.Drawing.Size(207, 69);
			this.InstructionsTextBox.TabIndex = 51;
			// 
			// CalibrationSavedCheckBox
			// 
			this.CalibrationSavedCheckBox.AutoCheck = false;
			this.CalibrationSavedCheckBox.AutoSize = true;
			this.CalibrationSavedCheckBox.Location = new System.Drawing.Point(172, 418);
			this.CalibrationSavedCheckBox.Name = "CalibrationSavedCheckBox";
			this.CalibrationSavedCheckBox.Size = new System.Drawing.Size(52, 17);
			this.CalibrationSavedCheckBox.TabIndex = 52;
			this.CalibrationSavedCheckBox.Text = "Done";
			this.CalibrationSavedCheckBox.UseVisualStyleBackColor = true;
			// 
			// Get4Calib
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(232, 498);
			this.Controls.Add(this.CalibrationSavedCheckBox);
			this.Controls.Add(this.InstructionsTextBox);
			this.Controls.Add(this.GetGainIncrementsButton);
			this.Controls.Add(this.GetGainIncrementsCheckBox);
			this.Controls.Add(this.ExitButton);
			this.Controls.Add(this.GainValueLabel);
			this.Controls.Add(this.GainValueTextBox);
			this.Controls.Add(this.SaveAllCalib4Button);
			this.Controls.Add(this.CalibrateAllZeroDoneCheckBox);
			this.Controls.Add(this.CalibrateAllPart4Button);
			this.Controls.Add(this.CalibrateAllZeroButton);
			this.Controls.Add(this.CalibrateAllPart4CheckBox);
			this.Controls.Add(this.CalibrateAllPart1CheckBox);
			this.Controls.Add(this.CalibrateAllPart3Button);
			this.Controls.Add(this.CalibrateAllPart1Button);
			this.Controls.Add(this.CalibrateAllPart3CheckBox);
			this.Controls.Add(this.CalibrateAllPart2CheckBox);
			this.Controls.Add(this.CalibrateAllPart2Button);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Get4Calib";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Calibrate 4 Cells";
			this.Load += new System.EventHandler(this.Get4Calib_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		/// <summary>
		/// Allocates every working array before the form is shown, because later steps index them
		/// directly; the timer then posts the first instruction.
		/// </summary>
		private void Get4Calib_Load(object sender, System.EventArgs e)
		{
			//Initialize the arrays
			S = new double[m_MaxChannels];
			A = new double[m_MaxChannels][];
			A[0] = new double[m_MaxChannels];
			A[1] = new double[m_MaxChannels];
			A[2] = new double[m_MaxChannels];
			A[3] = new double[m_MaxChannels];
			CalibMatrix = new int[m_MaxChannels][];
			CalibMatrix[0] = new int[m_MaxChannels];
			CalibMatrix[1] = new int[m_MaxChannels];
			CalibMatrix[2] = new int[m_MaxChannels];
			CalibMatrix[3] = new int[m_MaxChannels];
			CntZ = new int[m_MaxChannels];
			CntG = new int[m_MaxChannels];
			Increments = new int[m_MaxChannels];
			WaitInitReadyTimer.Start();
		}

		private void WaitInitReadyTimer_Tick(object sender, System.EventArgs e)
		{
			// Stopping first makes this a one-shot: the instruction text is set once, 300 ms after
			// load.
			WaitInitReadyTimer.Stop();
			InstructionsTextBox.Text =
				"Set the gain increments value.\r\n" +
				"Select the 'Use Gain Increments' button when done.";
		}

		/// <summary>
		/// Adds Multiplier times the reference row to the changing row across all Dimen columns,
		/// which leaves the determinant unchanged.
		/// </summary>
		private void EROmultAdd(double Multiplier, int Dimen, int ReferenceRow, int ChangingRow)
		{
			//Perform the multiply-add ERO's
			for (int i = 0; i < Dimen; i++)
			{
				A[ChangingRow][i] = Multiplier * A[ReferenceRow][i] + A[ChangingRow][i];
			}
		}

		/// <summary>
		/// Swaps two rows of A; the caller negates PartialDeter because a swap flips the sign of
		/// the determinant.
		/// </summary>
		private void EROswitch(int Dimen, int Row1, int Row2)
		{
			//Perform the switch ERO
			for (int i = 0; i < Dimen; i++)
			{
				double TempHolder = A[Row1][i];
				A[Row1][i] = A[Row2][i];
				A[Row2][i] = TempHolder;
			}
		}

		/// <summary>
		/// Finds the first row below ReferenceRow with a nonzero entry in column ReferenceRow and
		/// swaps it up. If no such row exists, the column below the diagonal is all zero, so
		/// DetEqualsZero stays true and the matrix is singular.
		/// </summary>
		private void Pivot(int Dimen, int ReferenceRow)
		{
			DetEqualsZero = true;
			int PivotRow = ReferenceRow;
			while ((DetEqualsZero) && (PivotRow < (Dimen - 1)))
			{
				PivotRow++;
				if (Math.Abs(A[PivotRow][ReferenceRow]) > NearlyZero)
				{
					EROswitch(Dimen, PivotRow, ReferenceRow);
					DetEqualsZero = false;
					PartialDeter = -PartialDeter;
				}
			}
		}

		//Calculate the determinant of a matrix
		private double DeterminantMatrixA(int Dimen)
		{
			// Reduces A to upper-triangular form in place and multiplies the diagonal, including
			// the signs from swaps. Example with [[0,2],[3,4]]: A[0][0] is zero, so Pivot swaps
			// the rows to give [[3,4],[0,2]] and sets PartialDeter to -1. Nothing remains to
			// eliminate, PartialDeter becomes -3, and the result is -3 times 2, or -6, which
			// matches 0·4 - 2·3.
			DetEqualsZero = false;
			PartialDeter = 1.0;
			int i = -1;
			// Stops at Dimen-2 because the last diagonal entry is multiplied in after the loop;
			// with Dimen 1 the loop is skipped and A[0][0] is returned.
			while ((!DetEqualsZero) && (i < Dimen - 2))
			{
				i++;
				if (Math.Abs(A[i][i]) < NearlyZero)
				{
					Pivot(Dimen, i);
				}
				if (!DetEqualsZero)
				{
					for (int j = i + 1; j < Dimen; j++)
					{
						if (Math.Abs(A[j][i]) > NearlyZero)
						{
							// Chosen so that row j's entry in column i becomes zero once
							// Multiplier times row i is added to it.
							double Multiplier = -A[j][i];
							Multiplier = Multiplier / A[i][i];
							EROmultAdd(Multiplier, Dimen, i, j);
						}
					}
				}
				PartialDeter = PartialDeter * A[i][i];
			}
			// After a failed pivot the running product has no meaning, so zero is returned
			// directly.
			if (DetEqualsZero)
			{ return 0.0; }
			else
			{
				return (PartialDeter * A[Dimen - 1][Dimen - 1]);
			}
		}

		private int LoadMatrix()
		{
			// The matrix size follows the device count, so with fewer than four devices only the
			// first positions and devices enter A.
			int GoodOnes = m_Devices.Count();
			//Update the main matrix
			for (int j = 0; j < GoodOnes; j++)
			{
				for (int i = 0; i < GoodOnes; i++)
				{
					// Row i is weight position i and column j is device j, holding net counts
					// above that device's zero reading.
					A[i][j] = CalibMatrix[j][i] - CntZ[j];
				}
			}
			return (GoodOnes);
		}

		private bool CalculateCoefficients()
		{
			//Calculate the determinant
			int dim = LoadMatrix();
			// Computed on the freshly loaded readings; elimination destroys A, which is why the
			// loop reloads it.
			double Deter = DeterminantMatrixA(dim);
			// A near-zero determinant means the readings are linearly dependent and Cramer's rule
			// has no unique solution, so false is returned and nothing is written.
			if (Math.Abs(Deter) >= NearlyZero)
			{
				//Find each multiplier
				for (int i = 0; i < dim; i++)
				{
					//Reload the main matrix, but with column i replaced by the scaled increments
					LoadMatrix();
					for (int j = 0; j < dim; j++)
					{
						// The right-hand side is each device's increments times the device count,
						// roughly the entered total, so every position's weighted net sum must
						// equal it.
						A[j][i] = Increments[j] * dim;
					}
					double PartialDeterm = DeterminantMatrixA(dim);
					// Cramer's rule. Example with two devices at 1000 increments each and nets
					// [[800,200],[200,800]]: the determinant is 600000 and the column-replaced one
					// is 1200000, so S is 2 for both, and 2·800 + 2·200 = 2000.
					S[i] = PartialDeterm / Deter;
				}
				for (int i = 0; i < dim; i++)
				{
					// The gain count is the increments divided by the multiplier, truncated toward
					// zero; in the example, 1000/2 = 500.
					CntG[i] = (int)(Increments[i] / S[i]);
				}
				return true;
			}
			else
			{
				return false;
			}

		}

		/// <summary>
		/// Accepts only integers from 1 to 999999. Non-numeric text disables the button with a
		/// message, while empty text changes nothing here.
		/// </summary>
		private void GainValueTextBox_TextChanged(object sender, EventArgs e)
		{
			try
			{
				int num = int.Parse(GainValueTextBox.Text);
				if ((num < 1) || (num > 999999))
				{
					MessageBox.Show("Gain value out of range!");
					GetGainIncrementsButton.Enabled = false;
				}
				else
				{
					GetGainIncrementsButton.Enabled = true;
				}
			}
			catch
			{
				if (GainValueTextBox.Text != "")
				{
					GetGainIncrementsButton.Enabled = false;
					MessageBox.Show("Illegal Gain Value!");
				}
			}
		}

		/// <summary>
		/// Empty text disables the button only when focus leaves, since TextChanged ignores it.
		/// </summary>
		private void GainValueTextBox_Leave(object sender, EventArgs e)
		{
			if (GainValueTextBox.Text == "")
			{
				GetGainIncrementsButton.Enabled = false;
				MessageBox.Show("Please enter a valid Gain Value!");
			}
		}

		private void GetGainIncrementsButton_Click(object sender, EventArgs e)
		{
			try
			{
				// Integer division: 2000 with four devices gives 500 each, and 2001 also gives
				// 500; with no devices the division throws and the catch reports it.
				m_AdjustedIncrements = (int.Parse(GainValueTextBox.Text) / m_Devices.Count());
				// Fills all four entries regardless of the device count.
				for (int i = 0; i < m_MaxChannels; i++)
					Increments[i] = m_AdjustedIncrements;
				// Locks the gain value so that later steps keep using the same share.
				GainValueLabel.Enabled = false;
				GainValueTextBox.Enabled = false;

				GetGainIncrementsButton.Enabled = false;
				GetGainIncrementsCheckBox.Checked = true;
				CalibrateAllZeroButton.Enabled = true;
				InstructionsTextBox.Text =
					"Empty the scale.\r\n" +
					"Select the 'Calibrate All Zero' button when done.";
			}
			catch
			{
				MessageBox.Show("Bad Increments Value!");
			}
		}

		/// <summary>
		/// For each device, resets tare, writes back the CE value it read, then zeroes calibration.
		/// The first failure shows its message and stops, leaving later devices untouched and the
		/// button enabled for a retry.
		/// </summary>
		private void CalibrateAllZeroButton_Click(object sender, System.EventArgs e)
		{
			bool more = true;
			int ndx = 0;
			try
			{
				foreach (Device dev in m_Devices)
				{
					//Reset the Tare first
					if (dev.WriteCommand("RT") != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error when trying to reset tare!");
						more = false;
						break;
					}

					//Get the Calibration Enable status
					int CalEnabled;
					// Reads CE and writes the same value back; the device's answer to that write
					// decides whether calibration proceeds.
					if (dev.ReadCommandValue("CE", out CalEnabled) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error enabling calibration!");
						more = false;
						break;
					}
					//Set the Calibration Enable status
					if (dev.WriteCommandValue("CE", CalEnabled.ToString()) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error enabling calibration!\r\nIs device sealed?");
						more = false;
						break;
					}


					//Zero the calibration
					if (dev.WriteCommand("CZ") != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error zeroing calibration!\r\nIs device sealed?\r\nIs load cell steady with no motion?");
						more = false;
						break;
					}
				}
				// Zero readings are taken only after every device was zeroed, and are stored in
				// CntZ by device order.
				if (more)
				{
					int av;
					//Get the average report
					foreach (Device dev in m_Devices)
					{
						if (dev.ReadCommandValue("AV", out av) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
						{
							MessageBox.Show("Error reading AV command!\r\nIs the device version up to date?");
							more = false;
							break;
						}
						CntZ[ndx] = av;
						ndx++;
					}
					if (more)
					{
						CalibrateAllZeroDoneCheckBox.Checked = true;
						CalibrateAllZeroButton.Enabled = false;
						// Part 1 will write column 0 of CalibMatrix.
						m_CalibedCell = 0;
						CalibrateAllPart1Button.Enabled = true;
						InstructionsTextBox.Text =
							"Put weight on one side of the scale.\r\n" +
							"Select the 'Calibrate All Part 1' button when done.";
					}
				}
			}
			catch
			{
				MessageBox.Show("Something went wrong calibrating zero!");
			}
		}

		/// <summary>
		/// Stores each device's AV reading in the current position column. On failure the column is
		/// partly filled and the button stays enabled, so pressing it again rewrites the same
		/// column.
		/// </summary>
		private void CalibrateAllPart1Button_Click(object sender, System.EventArgs e)
		{
			bool more = true;
			int ndx = 0;
			try
			{
				//Get the average report
				int av;
				foreach (Device dev in m_Devices)
				{
					if (dev.ReadCommandValue("AV", out av) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error reading AV command!\r\nIs the device version up to date?");
						more = false;
						break;
					}
					CalibMatrix[ndx][m_CalibedCell] = av;
					ndx++;
				}
				if (more)
				{
					CalibrateAllPart1CheckBox.Checked = true;
					CalibrateAllPart1Button.Enabled = false;
					// Advances only on success, so Part 2 writes column 1.
					m_CalibedCell++;
					CalibrateAllPart2Button.Enabled = true;
					InstructionsTextBox.Text =
						"Move the weight to next side of the scale.\r\n" +
						"Select the 'Calibrate All Part 2' button when done.";
				}
			}
			catch
			{
				MessageBox.Show("Something went wrong reading AV command!");
			}
		}

		/// <summary>
		/// Same as Part 1, for the second position in column 1.
		/// </summary>
		private void CalibrateAllPart2Button_Click(object sender, System.EventArgs e)
		{
			bool more = true;
			int ndx = 0;
			try
			{
				//Get the average report
				int av;
				foreach (Device dev in m_Devices)
				{
					if (dev.ReadCommandValue("AV", out av) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error reading AV command!\r\nIs the device version up to date?");
						more = false;
						break;
					}
					CalibMatrix[ndx][m_CalibedCell] = av;
					ndx++;
				}
				if (more)
				{
					CalibrateAllPart2CheckBox.Checked = true;
					CalibrateAllPart2Button.Enabled = false;
					m_CalibedCell++;
					CalibrateAllPart3Button.Enabled = true;
					InstructionsTextBox.Text =
						"Move the weight to next side of the scale.\r\n" +
						"Select the 'Calibrate All Part 3' button when done.";
				}
			}
			catch
			{
				MessageBox.Show("Something went wrong reading AV command!");
			}
		}

		/// <summary>
		/// Same for the third position in column 2; advancing leaves column 3 for Part 4.
		/// </summary>
		private void CalibrateAllPart3Button_Click(object sender, System.EventArgs e)
		{
			bool more = true;
			int ndx = 0;
			try
			{
				//Get the average report
				int av;
				foreach (Device dev in m_Devices)
				{
					if (dev.ReadCommandValue("AV", out av) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error reading AV command!\r\nIs the device version up to date?");
						more = false;
						break;
					}
					CalibMatrix[ndx][m_CalibedCell] = av;
					ndx++;
				}
				if (more)
				{
					CalibrateAllPart3CheckBox.Checked = true;
					CalibrateAllPart3Button.Enabled = false;
					m_CalibedCell++;
					CalibrateAllPart4Button.Enabled = true;
					InstructionsTextBox.Text =
						"Move the weight to next side of the scale.\r\n" +
						"Select the 'Calibrate All Part 4' button when done.";
				}
			}
			catch
			{
				MessageBox.Show("Something went wrong reading AV command!");
			}
		}

		/// <summary>
		/// Fills column 3 without advancing, then solves and writes the calibration. If either step
		/// fails the button stays enabled, and a retry re-reads column 3.
		/// </summary>
		private void CalibrateAllPart4Button_Click(object sender, System.EventArgs e)
		{
			bool more = true;
			int ndx = 0;
			try
			{
				//Get the average report
				int av;
				foreach (Device dev in m_Devices)
				{
					if (dev.ReadCommandValue("AV", out av) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
					{
						MessageBox.Show("Error reading AV command!\r\nIs the device version up to date?");
						more = false;
						break;
					}
					CalibMatrix[ndx][m_CalibedCell] = av;
					ndx++;
				}
				if (more && FinalizeCalibration())
				{
					CalibrateAllPart4CheckBox.Checked = true;
					CalibrateAllPart4Button.Enabled = false;
				}
			}
			catch
			{
				MessageBox.Show("Something went wrong reading AV command!");
			}
		}

		/// <summary>
		/// Returns false with no message when the matrix is singular; otherwise it writes each
		/// device's gain and stops at the first device error.
		/// </summary>
		private bool FinalizeCalibration()
		{
			bool more = true;
			int ndx = 0;
			try
			{
				more = CalculateCoefficients();
				if (more)
				{
					foreach (Device dev in m_Devices)
					{
						int CalEnabled;
						//Get the current calibration setting for this device
						if (dev.ReadCommandValue("CE", out CalEnabled) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
						{
							MessageBox.Show("Error enabling calibration!");
							more = false;
							break;
						}
						//Set the calibration enabled for this device
						if (dev.WriteCommandValue("CE", CalEnabled.ToString()) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
						{
							MessageBox.Show("Error enabling calibration!\r\nIs device sealed?");
							more = false;
							break;
						}
						// Com-port devices take the gain count and increments in a single AG
						// command; others get CV with the increments, CE again, and then AG with
						// the gain count alone.
						if (dev.GetPortInfo().hardwareType == HardwareType.ComPort)
						{
							//Write the gain calibration
							if (dev.WriteCommandValue("AG", CntG[ndx] + " " + m_AdjustedIncrements) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
							{
								MessageBox.Show("Error writing Gain calibration!\r\nIs calibration weight high enough?\r\n Do you have enough weight difference from corner to corner (or edge to edge) while doing the calibration?");
								more = false;
								break;
							}
						}
						else
						{
							//Write the value calibration
							if (dev.WriteCommandValue("CV", m_AdjustedIncrements.ToString()) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
							{
								MessageBox.Show("Error writing Value calibration!\r\nIs load cell steady with no motion?");
								more = false;
								break;
							}
							//Get the current calibration setting for this device
							if (dev.ReadCommandValue("CE", out CalEnabled) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
							{
								MessageBox.Show("Error enabling calibration!");
								more = false;
								break;
							}
							//Set the calibration enabled for this device
							if (dev.WriteCommandValue("CE", CalEnabled.ToString()) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
							{
								MessageBox.Show("Error enabling calibration!");
								more = false;
								break;
							}
							//Write the gain calibration
							if (dev.WriteCommandValue("AG", CntG[ndx].ToString()) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
							{
								MessageBox.Show("Error writing Gain calibration!\r\nIs calibration weight high enough?\r\n Do you have enough weight difference from corner to corner (or edge to edge) while doing the calibration?");
								more = false;
								break;
							}
						}
						// Advances only after a device's writes succeed, keeping CntG aligned with
						// device order.
						ndx++;
					}
					if (more)
					{
						InstructionsTextBox.Text =
							"Calibration done.\r\n" +
							"Select the 'Save Calibration' button to save calibration.";
						// Saving is offered only after every device has accepted its gain.
						SaveAllCalib4Button.Enabled = true;
						return true;
					}
				}
			}
			catch
			{
				MessageBox.Show("Something went wrong finalizing calibration!");
			}
			return false;
		}

		/// <summary>
		/// For each device, reads CE and writes it back, then sends CS; stops at the first failure
		/// and leaves the button enabled.
		/// </summary>
		private void SaveAllCalib4Button_Click(object sender, System.EventArgs e)
		{
			bool more = true;
			foreach (Device dev in m_Devices)
			{
				int CalEnabled;
				//Get the Calibration Enable status
				if (dev.ReadCommandValue("CE", out CalEnabled) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
				{
					MessageBox.Show("Error enabling calibration!\r\nCalibration is not saved");
					more = false;
					break;
				}
				//Set the Calibration Enable status
				if (dev.WriteCommandValue("CE", CalEnabled.ToString()) != COMMAND_RETVAL.COMM_PORT_SUCCESS)
				{
					MessageBox.Show("Error enabling calibration!\r\nIs device sealed?\r\nCalibration is not saved");
					more = false;
					break;
				}
				//Save the calibration
				if (dev.WriteCommand("CS") != COMMAND_RETVAL.COMM_PORT_SUCCESS)
				{
					MessageBox.Show("Error saving calibration!\r\nIs device sealed?\r\nCalibration is not saved");
					more = false;
					break;
				}
			}

			if (more)
			{
				InstructionsTextBox.Text =
					"Calibration is saved.\r\n" +
					"Select the 'Exit' button to leave this dialog.";
				CalibrationSavedCheckBox.Checked = true;
				SaveAllCalib4Button.Enabled = false;
			}
		}

		private void ExitButton_Click(object sender, System.EventArgs e)
		{
			// Closes the dialog whether or not the calibration was saved.
			Close();
		}

	}
}
