/*
 * Corrects Reed-Solomon codewords in place over a field chosen per symbology, using log and
 * antilog tables for multiplication and division. For each block it computes syndromes, eliminates
 * a syndrome matrix to get the error count and locator coefficients, searches exponents for the
 * error positions, solves a second system for the error values and XORs them in. The matrix,
 * syndrome, error and blockLength fields carry data between these steps, so the steps must run in
 * that order and one instance must not work on two blocks at once. Both public entry points return
 * the corrected count or -1.
 */
namespace ErrorCorrection
{
    internal class GaloisField
    {
        private static int[] dataCodewords; //data codewords
        private static int[] eccCodewords; //ecc codewords
        private static int[] blockCounts; //no. of blocks

        /// <summary>
        /// alphaTo maps an exponent 0..maxLog to an element, and indexOf maps a nonzero element
        /// back to its exponent. indexOf[0] stays 0, so every caller tests for zero before a
        /// lookup.
        /// </summary>
        private int[] alphaTo;
        private int[] indexOf;
        private int primitivePoly;
        private int maxLog;
        private int fieldOrder;
        private int fieldSize;
        private int bufferSize;
        private int matrixStride;
        private int[] logTerms;
        private int[] syndromes;
        private int[] matrix;
        /// <summary>
        /// Holds the error-locator coefficients first, and the error magnitudes after the second
        /// solve.
        /// </summary>
        private int[] errorValues;
        private int[] errorLocations;
        private int blockLength;
        private int firstRoot = 1; //the generator's roots are alpha^firstRoot.., alpha^0.. for QR

        static GaloisField()
        {
            dataCodewords = new int[] { 3, 5, 8, 12, 18, 22, 30, 36,
                                  44, 62, 86, 114, 144, 174,
                                  102, 140,
                                  92, 114, 144, 174,
                                  136, 175, 163, 156,
                                  5, 10, 16, 22, 32, 49 };

            eccCodewords = new int[] { 5, 7, 10, 12, 14, 18, 20, 24, 28,
                                  36, 42, 48, 56, 68,
                                  42, 56,
                                  36, 48, 56, 68,
                                  56, 68, 62, 62,
                                  7, 11, 14, 18, 24, 28 };

            blockCounts = new int[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
                          2, 2, 4, 4, 4, 4, 6, 6, 8, 10,
                          1, 1, 1, 1, 1, 1 };
        }

        internal GaloisField(Obralio.Bars.Symbologies barcodeType)
        {
            int i, j;

            // matrixStride is the row width and needs at least half the largest check count plus
            // one column, which is 35 for the 68-check-word sizes.
            if (barcodeType == Obralio.Bars.Symbologies.Datamatrix)
            {
                primitivePoly = 301;
                maxLog = 254;
                fieldOrder = 255;
                fieldSize = 256;
                matrixStride = 37;
            }
            else if (barcodeType == Obralio.Bars.Symbologies.Qr)
            {
                primitivePoly = 285;
                maxLog = 254;
                fieldOrder = 255;
                fieldSize = 256;
                matrixStride = 37;
                firstRoot = 0;
            }
            else //Maxicode
            {
                primitivePoly = 67;
                maxLog = 62;
                fieldOrder = 63;
                fieldSize = 64;
                matrixStride = 15; // an enhanced secondary block: 28 check words, 14 unknowns and the syndrome column
            }

            bufferSize = fieldSize;

            alphaTo = new int[fieldOrder];
            indexOf = new int[fieldSize];

            for (j = 0; j < fieldSize; j++)
            {
                indexOf[j] = 0;
            }

            // Each power is the previous one doubled, then reduced by XOR with the polynomial once
            // it leaves the field; for QR, 128 doubles to 256, and 256 XOR 285 gives 29.
            for (i = 1, j = 0; j < fieldOrder; j++)
            {
                alphaTo[j] = i;
                indexOf[i] = j;
                i <<= 1;

                if (i > fieldOrder)
                {
                    i ^= primitivePoly;
                }
            } // j

            logTerms = new int[bufferSize];
            syndromes = new int[bufferSize];

            matrix = new int[matrixStride * (matrixStride + 10)];
            errorValues = new int[matrixStride];
            errorLocations = new int[matrixStride];
        }

        internal int Decode(int[] codewords, int sizeIndex)
        {
            int p;

            p = DecodeBlocks(codewords, sizeIndex);

            return p;
        }

        /// <summary>
        /// Adds logs and reduces once, which is enough because two logs sum to at most 2*maxLog:
        /// 254+254=508, and 508-255=253. A zero factor gives 0, since zero has no log.
        /// </summary>
        private int Multiply(int left, int right)
        {
            int i, ret;

            if ((left == 0) || (right == 0))
            {
                ret = 0;
            }
            else
            {
                i = indexOf[left] + indexOf[right];

                if (i > maxLog)
                {
                    i -= fieldOrder;
                }

                i = alphaTo[i];
                ret = i;
            }

            return ret;
        }

        /// <summary>
        /// A zero divisor yields 0 rather than an exception.
        /// </summary>
        private int Divide(int dividend, int divisor)
        {
            int i, ret;

            if (divisor == 0)
            {
                ret = 0;
            }
            else if (dividend == 0)
            {
                ret = 0;
            }
            else
            {
                i = indexOf[dividend] - indexOf[divisor];

                if (i < 0)
                {
                    i += fieldOrder;
                }

                if (i > maxLog)
                {
                    i -= fieldOrder;
                }

                i = alphaTo[i];
                ret = i;
            }

            return ret;
        }

        /// <summary>
        /// Block m's codewords sit at m, m+num_blocks, m+2*num_blocks and so on. The rank l from
        /// the first elimination is taken as the block's error count, and the sum over all blocks
        /// is returned.
        /// </summary>
        private int DecodeBlocks(int[] codewords, int sizeIndex)
        {
            int i, l, m, blockData;
            int data_cw = dataCodewords[sizeIndex];
            int ecc_cw = eccCodewords[sizeIndex];
            int num_blocks = blockCounts[sizeIndex];
            int status = 0;
            int ret;

            blockData = data_cw;

            for (m = 0; m < num_blocks; m++)
            {
                // Blocks from index 8 on hold one fewer data codeword. Only the 10-block entry
                // reaches this: there, 156 data and 62 check words give length 218 for blocks 0-7
                // and 217 for blocks 8-9.
                if (m == 8)
                {
                    blockData--;
                }

                blockLength = blockData + ecc_cw;

                ComputeSyndromes(codewords, blockLength, ecc_cw / 2, num_blocks, m);

                l = Eliminate(ecc_cw / 2);

                if (l > 0)
                {
                    // A zero top-left entry means column 0 had no pivot, so the locator system
                    // cannot be solved and the block is rejected.
                    if (matrix[0] == 0)
                    {
                        ret = -1;
                        return ret;
                    }

                    // Column l serves as the right-hand side of the l-by-l locator system.
                    BackSubstitute(l);

                    if (FindErrorLocations(l) == 0)
                    {
                        ret = -1;
                        return ret;
                    }

                    BuildValueMatrix(l);

                    if (Eliminate(l) != l)
                    {
                        ret = -1;
                        return ret;
                    }

                    BackSubstitute(l);

                    for (i = 0; i < l; i++)
                    {
                        // Location 0 stands for exponent fieldOrder. The index is blockLength
                        // minus the exponent, so with blockLength 24, exponent 1 is the last
                        // codeword (index 23) and exponent 24 is the first.
                        codewords[m + ((blockLength - (errorLocations[i] == 0 ? fieldOrder : errorLocations[i])) * num_blocks)] ^= errorValues[i];
                    } // i

                } // l > 0

                status += l;

            } // m

            ret = status;
            return ret;
        }


        /// <summary>
        /// Runs the DecodeBlocks pipeline on one non-interleaved block whose data and check counts
        /// come from the caller instead of the tables.
        /// </summary>
        internal int CorrectErrorsAt(int[] codewords, int dataCount, int eccCount)
        {
            int blocks = 1;
            int i, m, l, ret;

            int blockData = dataCount;

            int status = 0;

            for (m = 0; m < blocks; m++)
            {
                if (m == 8)
                {
                    blockData--;
                }

                blockLength = blockData + eccCount;

                ComputeSyndromes(codewords, blockLength, eccCount / 2, blocks, m);

                l = Eliminate(eccCount / 2);

                if (l > 0)
                {
                    if (matrix[0] == 0)
                    {
                        ret = -1;
                        return ret;
                    }

                    BackSubstitute(l);

                    if (FindErrorLocations(l) == 0)
                    {
                        ret = -1;
                        return ret;
                    }

                    BuildValueMatrix(l);

                    if (Eliminate(l) != l)
                    {
                        ret = -1;
                        return ret;
                    }

                    BackSubstitute(l);


                    for (i = 0; i < l; i++)
                    {
                        codewords[m + ((blockLength - (errorLocations[i] == 0 ? fieldOrder : errorLocations[i])) * blocks)] ^= errorValues[i];
                    } // i

                } // l > 0

                status += l;
            } // m

            ret = status;

            return ret;
        }


        /// <summary>
        /// Codeword i carries exponent length-i: logTerms[i] starts at its log plus
        /// (length-i)*firstRoot and gains length-i per syndrome, so syndrome j sums
        /// c_i*alpha^((length-i)(j+firstRoot)). fieldOrder marks a zero codeword, which is skipped.
        /// </summary>
        private void ComputeSyndromes(int[] codewords, int length, int eccHalf, int stride, int offset)
        {
            int i, j, k;

            for (i = 0; i < length; i++)
            {
                int log=(codewords[offset + i * stride] == 0 ? fieldOrder : indexOf[codewords[offset + i * stride]]);

                if (log != fieldOrder)
                {
                    log += (length - i) * firstRoot;
                    log = (log > maxLog ? log - fieldOrder : log);
                }
                logTerms[i] = log;
            } // i

            for (j = 0; j < 2 * eccHalf; j++)
            {
                syndromes[j] = 0;

                for (i = 0; i < length; i++)
                {
                    if (logTerms[i] != fieldOrder)
                    {
                        syndromes[j] ^= alphaTo[logTerms[i]];
                        k = logTerms[i] + (length - i);
                        logTerms[i] = (k > maxLog ? k - fieldOrder : k);
                    }
                } // i
            } // j

            // Row k of the Hankel matrix holds syndromes k to k+eccHalf, with the last as the
            // right-hand side; with eccHalf 6, row 5 reads syndromes 5 to 11.
            for (j = 0, k = 0; j < matrixStride * eccHalf; j += matrixStride, k++)
            {
                for (i = 0; i <= eccHalf; i++)
                {
                    matrix[j + i] = syndromes[k + i];
                } // i
            } // j
        }

        /// <summary>
        /// Forward elimination that carries column count along; i walks the columns and j the next
        /// pivot row. A column with no nonzero entry at or below row j is skipped without advancing
        /// j, so the returned j is the rank, and all-zero syndromes give 0.
        /// </summary>
        private int Eliminate(int count)
        {
            int i, j, l1, l;

            for (i = j = 0; i < count; i++, j++)
            {
                if (matrix[i + (matrixStride * j)] == 0)
                {
                    for (l = j + 1; l < count; l++)
                    {
                        if (matrix[i + (matrixStride * l)] != 0)
                        {
                            for (l1 = i; l1 <= count; l1++)
                            {
                                int k = matrix[l1 + (matrixStride * l)];
                                matrix[l1 + (matrixStride * l)] = matrix[l1 + (matrixStride * j)];
                                matrix[l1 + (matrixStride * j)] = k;
                            }
                            break;
                        }
                    }

                    if (l == count)
                    {
                        j--;
                        continue;
                    }
                }

                for (l = j + 1; l < count; l++)
                {
                    if (matrix[i + (matrixStride * l)] != 0)
                    {
                        int t = Divide(matrix[i + (matrixStride * l)], matrix[i + (matrixStride * j)]);
                        matrix[i + (matrixStride * l)] = 0;

                        for (l1 = i + 1; l1 <= count; l1++)
                        {
                            matrix[l1 + (matrixStride * l)] ^= Multiply(t, matrix[l1 + (matrixStride * j)]);
                        } // l1
                    }
                } // l
            } // i

            int ret = j;
            return ret;
        }

        /// <summary>
        /// Solves the upper-triangular system from the bottom row up, with column count as the
        /// right-hand side, removing already solved unknowns by XOR before dividing by the
        /// diagonal.
        /// </summary>
        private void BackSubstitute(int count)
        {
            int j, k;

            for (k = count - 1; k >= 0; k--)
            {
                int q = matrix[count + (matrixStride * k)];

                for (j = count - 1; j > k; j--)
                {
                    q ^= Multiply(errorValues[j], matrix[j + (matrixStride * k)]);
                } // j

                errorValues[k] = Divide(q, matrix[k + (matrixStride * k)]);
            } // k
        }

        /// <summary>
        /// termLogs holds the locator coefficients reversed, as logs. Each step subtracts j+1 from
        /// term j, so at step i, sum is the locator with term j scaled by alpha^(-i(j+1)). Each
        /// zero sum records i, stored as 0 when it equals fieldOrder; the result is 1 once count
        /// locations are found, else 0.
        /// </summary>
        private int FindErrorLocations(int count)
        {
            int i, j, sum;
            int errors = 0;
            int[] termLogs = new int[matrixStride];

            for (i = 0; i < count; i++)
            {
                termLogs[i] = errorValues[count - 1 - i] == 0 ? fieldOrder : indexOf[errorValues[count - 1 - i]];
            } // i

            for (i = 1; i <= blockLength; i++)
            {
                sum = 1;

                for (j = 0; j < count; j++)
                {
                    if (termLogs[j] == fieldOrder)
                    {
                        continue;
                    }
                    termLogs[j] -= (j + 1);

                    if (termLogs[j] < 0)
                    {
                        termLogs[j] += fieldOrder;
                    }

                    sum ^= alphaTo[termLogs[j]];
                } // j

                if (sum == 0)
                {
                    errorLocations[errors] = (i < fieldOrder ? i : 0);
                    errors++;

                    if (errors >= count)
                    {
                        break;
                    }
                }
            } // i

            return ((errors < count) ? 0 : 1);
        }

        /// <summary>
        /// Row j, column i gets alpha^(loc_i*(j+firstRoot)), which is error i's weight in syndrome
        /// j, and column count gets syndrome j. Powers start at 0 for QR and rise by loc_i per row.
        /// </summary>
        private void BuildValueMatrix(int count)
        {
            int i, j;
            int[] steps = new int[matrixStride];
            int[] powers = new int[matrixStride];

            for (i = 0; i < count; i++)
            {
                steps[i] = errorLocations[i];
                powers[i] = errorLocations[i] * firstRoot;
            } // i

            for (j = 0; j < count; j++)
            {
                for (i = 0; i < count; i++)
                {
                    matrix[i + (matrixStride * j)] = alphaTo[powers[i]];
                    powers[i] = powers[i] + steps[i];

                    if (powers[i] > maxLog)
                    {
                        powers[i] -= fieldOrder;
                    }
                }

                matrix[i + (matrixStride * j)] = syndromes[j];
            }
        }
    }
}
